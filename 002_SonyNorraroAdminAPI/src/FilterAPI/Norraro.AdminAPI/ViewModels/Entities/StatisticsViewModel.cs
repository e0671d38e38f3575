/*
 * Usage statistics: name-to-count dictionaries of top requested, persona and recommended entries,
 * plus counts of saved and generated playlists, each in a Global and a non-global form.
 */
using System.Collections.Generic;

namespace Sony.Norraro.AdminAPI.ViewModels
{
    public class StatisticsViewModel
    {
        public Dictionary<string, int> TopRequestedArtists { get; set; }

        public Dictionary<string, int> TopRequestedTags { get; set; }

        public Dictionary<string, int> TopPersonas { get; set; }

        public Dictionary<string, int> TopRecommendedArtists { get; set; }
        public Dictionary<string, int> TopRecommendedTracks { get; set; }

        public int NumSavedPlaylistsGlobal { get; set; }
        public int NumSavedPlaylists { get; set; }
        public int NumGeneratedPlaylistsGlobal { get; set; }
        public int NumGeneratedPlaylists { get; set; }
    }
}
