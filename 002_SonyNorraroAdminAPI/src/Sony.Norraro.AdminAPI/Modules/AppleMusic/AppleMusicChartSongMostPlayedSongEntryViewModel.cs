/*
 * Plain data holder for a song's chart position on a given date and in a given country, identified
 * by ISRC and song id.
 */
using System;

namespace Sony.Norraro.AdminAPI.Modules.AppleMusic
{
    public class AppleMusicChartSongMostPlayedSongEntryViewModel
    {
        public string Isrc { get; set; }
        public int Position { get; set; }
        public long SongId { get; set; }
        public string ArtistName { get; set; }
        public string TrackName { get; set; }
        public DateTime Date { get; set; }
        public string Country { get; set; }
    }
}
