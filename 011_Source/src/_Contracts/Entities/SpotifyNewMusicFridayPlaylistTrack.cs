/*
 * PetaPoco row for tblSpotifyNewMusicFridayPlaylistTrack that links a track id to a playlist id
 * for a date, with an optional position and added time.
 */
using System;
using PetaPoco;

namespace Sony.Norraro.Contracts.Entities
{
    [TableName("tblSpotifyNewMusicFridayPlaylistTrack")]
    public class SpotifyNewMusicFridayPlaylistTrack
    {
        public string PlaylistId { get; set; }

        public string TrackId { get; set; }

        public int? PlaylistIndex { get; set; }

        public DateTime Date { get; set; }

        public DateTime? Added { get; set; }
    }
}
