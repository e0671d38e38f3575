/*
 * Carries the chart dates from an API reply, each as an unparsed string.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace Sony.Norraro.Core.SpotifyCharts.Api
{
    public class ChartDatesResponse
    {
        public List<string> dates { get; set; }
    }
}
