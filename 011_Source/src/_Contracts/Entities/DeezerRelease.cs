/*
 * PetaPoco row for tblDeezerNewRelease describing one released track or album with its artist and
 * image file. ExplicitColumns means only the properties carrying a Column attribute are read or
 * written.
 */
using System;
using PetaPoco;
using Sony.Norraro.Contracts.Definitions;

namespace Sony.Norraro.Contracts.Entities
{
    [Serializable]
    [TableName("tblDeezerNewRelease")]
    [PrimaryKey("intId", autoIncrement = true)]
    [ExplicitColumns]
    public class DeezerRelease
    {
        public const string Version = "2";

        [Column("intID")]
        public int ID { get; set; }

        [Column("strTrackID")]
        public string TrackId { get; set; }

        [Column("strAlbumID")]
        public string AlbumID { get; set; }

        [Column("strArtistName")]
        public string ArtistName { get; set; }

        [Column("strArtistId")]
        public string ArtistId { get; set; }

        [Column("intApplicationId")]
        public int ApplicationID { get; set; }

        [Column("strAlbumName")]
        public string AlbumName { get; set; }

        [Column("strTrackName")]
        public string TrackName { get; set; }

        /// <summary>
        /// An enum stored in an integer column, so its numeric values must stay aligned with the
        /// numbers already saved.
        /// </summary>
        [Column("intReleaseType")]
        public ReleaseType ReleaseType { get; set; }

        [Column("strImageFilename")]
        public string ImageFilename { get; set; }

        /// <summary>
        /// The audio feature values are nullable, so a release without them keeps null rather than
        /// a misleading zero.
        /// </summary>
        [Column("dblEnergy")]
        public double? Energy { get; set; }

        [Column("dblHotness")]
        public double? Hotness { get; set; }

        [Column("dblDanceability")]
        public double? Danceability { get; set; }

        [Column("dblTempo")]
        public double? Tempo { get; set; }
    }
}
