/*
 * PetaPoco entity for a new-release album row in tblNewReleaseAlbum, with artist, album and track
 * names, audio features, an image file and an ordering index. Spotify links are stored as URI
 * strings and exposed as SpotifyLink objects through AlbumLink and TrackLink. Territory
 * availability is stored as one comma-separated string and exposed as a list through Availability.
 * The wrapper properties carry no Column attribute, so under ExplicitColumns only the string
 * columns are persisted.
 */
using Sony.Norraro.Contracts.Definitions;
using System;
using System.Collections.Generic;
using System.Linq;
using PetaPoco;

namespace Sony.Norraro.Contracts.Entities
{
    //These attributes are used by the PetaPoco ORM.
    [Serializable]
    [TableName("tblNewReleaseAlbum")]
    [PrimaryKey("intId", AutoIncrement = true)]
    [ExplicitColumns]
    public class Release
    {
        public const string Version = "8";

        #region DB columns
        [Column("intID")]
        public int ID { get; set; }

        /// <summary>
        /// Builds a new SpotifyLink from SpotifyLinkUri on every read, or returns null when no URI
        /// is stored. The setter reads value.Uri, so the value must not be null; TrackLink below
        /// works the same way.
        /// </summary>
        public SpotifyLink AlbumLink
        {
            get
            {
                if (SpotifyLinkUri != null)
                    return new SpotifyLink(SpotifyLinkUri);
                
                return null;

            }

            set
            {
                SpotifyLinkUri = value.Uri;
            }
        }

        [Column("strSpotifyUri")]
        public string SpotifyLinkUri { get; set; }

        public SpotifyLink TrackLink
        {
            get
            {
                if (SpotifyTrackLinkUri != null)
                    return new SpotifyLink(SpotifyTrackLinkUri);
                
                return null;

            }

            set
            {
                SpotifyTrackLinkUri = value.Uri;
            }
        }

        [Column("strSpotifyTrackUri")]
        public string SpotifyTrackLinkUri { get; set; }

        [Column("strArtistName")]
        public string ArtistName { get; set; }

        [Column("intApplicationId")]
        public int ApplicationID { get; set; }

        [Column("strAlbumName")]
        public string AlbumName { get; set; }

        [Column("strTrackName")]
        public string TrackName { get; set; }

        [Column("strTerritoryCodes")]
        public string AvailabilityString { get; set; }

        /// <summary>
        /// Cache for the split territory list, built on the first read of Availability.
        /// </summary>
        private IList<string> _availability;

        public IList<string> Availability
        {
            get
            {
                // Example: the AvailabilityString "SE,NO,DK" becomes ["SE","NO","DK"]. Once built,
                // the cached list is returned as it is on later reads.
                if (_availability == null && AvailabilityString != null)
                    _availability = AvailabilityString.Split(',');
                
                return _availability;
            }

            set
            {
                // Writes the joined string first so that the stored column and the cached list
                // match; String.Join throws when the value is null.
                AvailabilityString = String.Join(",", value);
                _availability = value;
            }
        }

        [Column("intReleaseType")]
        public ReleaseType ReleaseType { get; set; }

        [Column("strImageFilename")]
        public string ImageFilename { get; set; }


        [Column("dblEnergy")]
        public double? Energy { get; set; }

        [Column("dblHotness")]
        public double? Hotness { get; set; }

        [Column("dblDanceability")]
        public double? Danceability { get; set; }

        [Column("dblTempo")]
        public double? Tempo { get; set; }

        [Column("strArtistUri")]
        public string ArtistUri { get; set; }

        [Column("intIndex")]
        public int Index { get; set; }

        #endregion
    }
}
