/*
 * Maps a row of tblSpotifyWeeklyTopPlaylist; PlaylistId may be null, and SpotifyWeeklyManager
 * selects rows in that state so their ids can be filled in.
 */
using System;
using PetaPoco;

namespace Sony.Norraro.Core.SpotifyWeekly
{
    [TableName("tblSpotifyWeeklyTopPlaylist")]
    public class SpotifyTopPlaylist
    {
        public DateTime Date { get; set; }
        public string Country { get; set; }
        public string PlaylistName { get; set; }
        public string PlaylistUri { get; set; }
        public int Rank { get; set; }
        public int? Movement { get; set; }
        public string PlaylistId { get; set; }
    }
}
