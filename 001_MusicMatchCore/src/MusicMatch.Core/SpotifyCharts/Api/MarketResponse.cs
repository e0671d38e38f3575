/*
 * Carries the country strings returned by a markets reply.
 */
using System.Collections.Generic;

namespace Sony.Norraro.Core.SpotifyCharts.Api
{
    public class MarketResponse
    {
        public List<string> countries { get; set; }
    }
}
