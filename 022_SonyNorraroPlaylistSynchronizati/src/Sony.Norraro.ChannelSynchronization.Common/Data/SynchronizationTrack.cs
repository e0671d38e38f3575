/*
 * PetaPoco row linking an ISRC to one service's track id and the time they were matched.
 */
using PetaPoco;
using System;


namespace Sony.Norraro.PlaylistSynchronization.Data
{
    [TableName("tblPlaylistSynchronizationTrack")]
    [PrimaryKey("Id", autoIncrement = true)]
    public class SynchronizationTrack
    {
        public int Id { get; set; }
        public string ISRC { get; set; }
        public Contracts.Definitions.ServiceType ServiceType { get; set; }
        public string TrackId { get; set; }
        /// <summary>
        /// PetaPoco marks MatchDate values read back from the database as UTC.
        /// </summary>
        [Column(ForceToUtc = true)]
        public DateTime MatchDate { get; set; }
    }
}
