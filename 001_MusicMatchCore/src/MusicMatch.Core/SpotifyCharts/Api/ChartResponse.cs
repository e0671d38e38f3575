/*
 * Models the JSON chart reply as nested classes: a ChartResponse holds entries, whose items each
 * give a current position, a play count, an optional previous position and the track itself with
 * its artists, link and image. Property names copy the JSON keys, underscores included, because no
 * JsonProperty attributes rename them.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Sony.Norraro.Core.SpotifyCharts.Api
{
    public class Artist
    {
        public string name { get; set; }
    }

    public class ExternalUrls
    {
        public string spotify { get; set; }
    }

    public class Image
    {
        public int height { get; set; }
        public string url { get; set; }
        public int width { get; set; }
    }

    public class ChartTrack
    {
        public List<Artist> artists { get; set; }
        public ExternalUrls external_urls { get; set; }
        public string id { get; set; }
        public string name { get; set; }
        public Image image { get; set; }
    }

    public class ChartItem
    {
        public int current_position { get; set; }
        public int plays { get; set; }
        /// <summary>
        /// Nullable, so a JSON null here deserializes to null, where a plain int would make
        /// Newtonsoft throw.
        /// </summary>
        public int? previous_position { get; set; }
        public ChartTrack track { get; set; }
    }

    public class ChartEntries
    {
        public List<ChartItem> items { get; set; }
        public int total { get; set; }
    }

    public class ChartResponse
    {
        public string recurrence { get; set; }
        public string country { get; set; }
        public string date { get; set; }
        public string type { get; set; }
        public ChartEntries entries { get; set; }
    }
}
