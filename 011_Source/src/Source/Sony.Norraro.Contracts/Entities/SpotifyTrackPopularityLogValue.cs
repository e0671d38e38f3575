using System;
using PetaPoco;

namespace Sony.Norraro.Contracts.Entities
{
    [Serializable]
    [TableName("tblSpotifyTrackPopularityLog")]
    [ExplicitColumns]
    public class SpotifyTrackPopularityLogValue
    {
        /// <summary>
        /// Spotify link of the track
        /// </summary>
        [Column("strSpotifyUri")]
        public SpotifyLink TrackLink { get; set; }

        /// <summary>Date when the related popularity value was retrieved.</summary>
        [Column("datDay")]
        public DateTime Day { get; set; }

        /// <summary>
        /// Popularity value for related track at the time of reading
        /// </summary>
        [Column("intPopularity")]
        public int Popularity { get; set; }
    }
}
