/*
 * Wraps a list of track stream items for an analytics response.
 */
using System.Collections.Generic;

namespace Sony.Norraro.AdminAPI.ViewModels.Spotify.Analytics
{
    public class SpotifyAnalyticsTrackStreamViewModel
    {
        public List<SpotifyAnalyticsTrackStreamItemViewModel> Items { get; set; }
    }
}
