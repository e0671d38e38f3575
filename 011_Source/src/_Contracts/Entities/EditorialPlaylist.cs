/*
 * Holds an editorial playlist row from tblEditorialPlaylist along with data the table does not
 * store, plus a separate set of follower and audio statistics keyed by Spotify URI. PetaPoco can
 * fill the playlist through its Column attributes, or it can be filled by hand from a DbDataReader
 * whose column positions are fixed. ExplicitColumns keeps the link object, the image URL and the
 * genre, artist and track lists out of the mapping. The link is persisted only through its URI
 * string.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using Newtonsoft.Json;
using PetaPoco;
using Sony.Norraro.Contracts.Abstractions;
using Sony.Norraro.Contracts.Entities.Genre;

namespace Sony.Norraro.Contracts.Entities
{
    [Serializable]
    [TableName("tblEditorialPlaylist")]
    [PrimaryKey("intId", autoIncrement = true)]
    [ExplicitColumns]
    public class EditorialPlaylist : IEditorialPlaylist
    {
        public const string Version = "13";

        /// <summary>
        /// Starts the three related lists empty so callers can enumerate them without null checks.
        /// </summary>
        public EditorialPlaylist()
        {
            Genres = new List<GenreMatch>();
            Artists = new List<SimilarArtistMatch>();
            Tracks = new List<Track>();
        }

        /// <summary>
        /// Reads by ordinal, so the query must return columns in exactly this order. Ordinals 4, 5,
        /// 9, 11 and 12 are skipped, which leaves properties such as Description unset. Only the
        /// columns guarded with IsDBNull may be null.
        /// </summary>
        public EditorialPlaylist(DbDataReader sqlReader)
        {
            ID = sqlReader.GetInt32(0);
            Name = sqlReader.GetString(1);
            // Assigning through the SpotifyLink setter stores only the link's Uri, in
            // SpotifyLinkUri.
            SpotifyLink = new SpotifyLink(sqlReader.GetString(2), sendMetrics: false);
            Priority = sqlReader.GetInt32(3);
            Active = sqlReader.GetBoolean(7);
            ApplicationID = sqlReader.GetInt32(8);
            if (!sqlReader.IsDBNull(6)) ImageFileName = sqlReader.GetString(6);
            if (!sqlReader.IsDBNull(10)) CountryCode = sqlReader.GetString(10);
            DisplayName = sqlReader.GetString(14);
            if (!sqlReader.IsDBNull(13)) SpotifyImageFileName = sqlReader.GetString(13);
            if (!sqlReader.IsDBNull(15)) BuzzCategoryId = sqlReader.GetInt32(15);
            if (!sqlReader.IsDBNull(16)) OwnerUsername = sqlReader.GetString(16);
            Genres = new List<GenreMatch>();
            Artists = new List<SimilarArtistMatch>();
            Tracks = new List<Track>();
        }

        [Column("intId")]
        public int ID { get; set; }

        [Column("intApplicationInstanceId")]
        public int ApplicationID { get; set; }

        [Column("strName")]
        public string Name { get; set; }

        /// <summary>
        /// Not a column: each read builds a new SpotifyLink from SpotifyLinkUri, so changes made to
        /// the returned object are not kept. A null URI gives null. The setter reads value.Uri, so
        /// it needs a non-null link.
        /// </summary>
        public SpotifyLink SpotifyLink
        {
            get
            {
                if (SpotifyLinkUri == null) return null;
                return new SpotifyLink(SpotifyLinkUri, sendMetrics: false);
            }
            set { SpotifyLinkUri = value.Uri; }
        }

        [Column("strSpotifyUri")]
        public string SpotifyLinkUri { get; set; }

        [Column("intPriority")]
        public int Priority { get; set; }

        [Column("strImageFileName")]
        public string ImageFileName { get; set; }

        [Column("blnActive")]
        public bool Active { get; set; }

        [Column("strCountryCode")]
        public string CountryCode { get; set; }

        [Column("blnThemeActive")]
        public bool ThemeActive { get; set; }

        [Column("blnSonyCreated")]
        public bool SonyCreated { get; set; }

        [Column("strDescription")]
        public string Description { get; set; }

        [Column("strBackgroundColor")]
        public string BackgroundColor { get; set; }

        [Column("strHeaderBackgroundColor")]
        public string HeaderBackgroundColor { get; set; }

        [Column("strHeaderImageUrl")]
        public string HeaderImageUrl { get; set; }

        [Column("intPriorityLevel")]
        public int PriorityLevel { get; set; }

        public IEnumerable<GenreMatch> Genres { get; set; }

        public IEnumerable<SimilarArtistMatch> Artists { get; set; }

        public IEnumerable<Track> Tracks { get; set; }

        /// <summary>
        /// Built on each read from a fixed S3 base address plus ImageFileName; for example,
        /// "cover.jpg" becomes that base ending in "/cover.jpg". Blank or whitespace names give
        /// null.
        /// </summary>
        public string OriginalImageUrl
        {
            get
            {
                return string.IsNullOrWhiteSpace(ImageFileName)
                    ? null
                    : string.Format("https://s3-eu-west-1.amazonaws.com/sony-editorialimages-original/{0}",
                        ImageFileName);
            }
        }

        [Column("strSpotifyImageFileName")]
        public string SpotifyImageFileName { get; set; }

        [Column("strAccentColor")]
        public string AccentColor { get; set; }

        [Column("strTextColor")]
        public string TextColor { get; set; }

        [Column("strSpotifyDescription")]
        public string SpotifyDescription { get; set; }

        /// <summary>
        /// Still filled by the reader constructor from ordinal 14.
        /// </summary>
        [Column("strDisplayName")]
        [Obsolete("Use Name instead")]
        public string DisplayName { get; set; }

        [Column("intBuzzCategoryId")]
        public int? BuzzCategoryId { get; set; }

        [Column("strOwnerUsername")]
        public string OwnerUsername { get; set; }
    }

    /// <summary>
    /// Statistics for one playlist, tied to it only by the Spotify URI passed to the constructor,
    /// which cannot change afterwards. Every metric is nullable, so an unknown value stays null
    /// instead of zero.
    /// </summary>
    public class EditorialPlaylistAttributes
    {
        public EditorialPlaylistAttributes(string spotifyUri)
        {
            SpotifyUri = spotifyUri;
        }

        public string SpotifyUri { get; }

        public long? Followers { get; set; }

        public long? LastFollowers { get; set; }

        public long? FollowerChange7 { get; set; }

        public long? FollowerChange15 { get; set; }

        public long? FollowerChange30 { get; set; }

        public long? TracksAddedThisWeek { get; set; }

        public long? TrackCount { get; set; }

        public long? TrackDuration { get; set; }

        public long? TracksAddedToday { get; set; }

        public DateTime? Changed { get; set; }

        public double? Hotness { get; set; }

        public double? Tempo { get; set; }

        public double? Energy { get; set; }

        public double? Popularity { get; set; }

        public string CountryCode { get; set; }

        public double? SonyPercentage { get; set; }
    }
}
