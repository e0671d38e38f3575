/*
 * Groups a playlist's per-category browse summaries under one Region.
 */
using System.Collections.Generic;

namespace Sony.Norraro.AdminAPI.ViewModels.Spotify.Browse
{
    public class SpotifyBrowsePlaylistSummary
    {
        public string Region { get; set; }

        public List<SpotifyBrowsePlaylistCategorySummary> Categories { get; set; }
    }
}
