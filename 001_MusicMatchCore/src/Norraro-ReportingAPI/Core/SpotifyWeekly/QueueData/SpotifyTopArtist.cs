/*
 * Maps a row of tblSpotifyWeeklyTopArtist by property name; Movement is nullable, so an empty
 * column reads as null.
 */
using PetaPoco;
using System;

namespace Sony.Norraro.Core.SpotifyWeekly
{
    [TableName("tblSpotifyWeeklyTopArtist")]
    public class SpotifyTopArtist
    {
        public DateTime Date { get; set; }
        public string Country { get; set; }
        public string MainArtists { get; set; }
        public int Rank { get; set; }
        public int? Movement { get; set; }
    }
}
