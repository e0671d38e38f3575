/*
 * PetaPoco entity for tblSpotifyPersonalizedPlaylistHistory that logs a playlist's status change
 * with its timestamp; no primary key is declared.
 */
using PetaPoco;
using System;

namespace Sony.Norraro.Contracts.Entities
{
    [TableName("tblSpotifyPersonalizedPlaylistHistory")]
    public class SpotifyPersonalizedPlaylistHistoryEntry
    {
        public string PlaylistId { get; set; }

        public PersonalizationStatusChange StatusChange { get; set; }

        public DateTime Timestamp { get; set; }
    }
}
