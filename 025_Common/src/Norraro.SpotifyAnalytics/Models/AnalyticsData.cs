/*
 * Holds analysis results in concurrent dictionaries so parallel workers can add entries without
 * extra locking: track details keyed by track URI, one combined summary, per-playlist summaries,
 * and NewPlaylists with byte values.
 */
using Sony.Norraro.SpotifyAnalytics.Data;
using System.Collections.Concurrent;

namespace Sony.Norraro.SpotifyAnalytics.Models
{
    public class AnalyticsData
    {
        // trackUri, {data}
        public ConcurrentDictionary<string, AdditionalTrackData> TrackInformation { get; set; }

        // {all data, combined}
        public StreamDataSummaryForAnalysis StreamInformation { get; set; }

        // playlistUri, {all data, combined}
        public ConcurrentDictionary<string, StreamDataSummaryForAnalysis> PlaylistStreamInformation { get; set; }

        public ConcurrentDictionary<string, byte> NewPlaylists { get; set; }
    }
}
