/*
 * Bundles analysis inputs: all playlist URIs, a market-keyed string map, and BuzzUser records.
 */
using System.Collections.Generic;
using Sony.Norraro.Contracts.Entities.Buzz;

namespace Sony.Norraro.SpotifyAnalytics.Models
{
    public class AnalysisInputData
    {
        public List<string> AllPlaylistUris { get; set; }
        public IDictionary<string, string> SonyPlaylistsByMarket { get; set; }
        public List<BuzzUser> BuzzUsers { get; set; }
    }
}
