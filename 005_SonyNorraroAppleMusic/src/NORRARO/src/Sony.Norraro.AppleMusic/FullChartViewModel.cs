/*
 * Holds chart entries for music videos, songs, albums and playlists, each in its own dictionary
 * mapping a string key to a list of entries.
 */
using System.Collections.Generic;
using Sony.Norraro.AppleMusic.Models;

namespace Sony.Norraro.AppleMusic
{
    public class FullChartViewModel
    {
        /// <summary>
        /// Starts all four dictionaries empty rather than null, so callers can add keys or look
        /// them up right after construction.
        /// </summary>
        public FullChartViewModel()
        {
            Albums = new Dictionary<string, List<ChartAlbumData>>();
            Songs = new Dictionary<string, List<ChartSongData>>();
            MusicVideos = new Dictionary<string, List<ChartMusicVideoData>>();
            Playlists = new Dictionary<string, List<ChartPlaylistData>>();
        }

        public Dictionary<string, List<ChartMusicVideoData>> MusicVideos { get; set; }
        public Dictionary<string, List<ChartSongData>> Songs { get; set; }
        public Dictionary<string, List<ChartAlbumData>> Albums { get; set; }
        public Dictionary<string, List<ChartPlaylistData>> Playlists { get; set; }
    }
}
