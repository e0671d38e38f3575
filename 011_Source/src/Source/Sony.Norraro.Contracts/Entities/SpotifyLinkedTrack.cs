/*
 * PetaPoco entity for tblSpotifyLinkedTracks: records, for a region and a timestamp, which linked
 * track URI stands for an original track URI. Both URI columns are typed as SpotifyLink, and no
 * primary key is declared.
 */
using System;
using PetaPoco;

namespace Sony.Norraro.Contracts.Entities
{
    [Serializable]
    [TableName("tblSpotifyLinkedTracks")]
    [ExplicitColumns]
    public class SpotifyLinkedTrack
    {
        [Column("strTrackUri")]
        public SpotifyLink Original { get; set; }

        [Column("strLinkedTrackUri")]
        public SpotifyLink Linked { get; set; }

        [Column("strRegion")]
        public string Region { get; set; }

        [Column("datTimestamp")]
        public DateTime Timestamp { get; set; }
    }
}
