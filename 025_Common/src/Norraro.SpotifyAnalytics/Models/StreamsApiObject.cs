/*
 * Stream event record read by Jil, where each JilDirective names its snake_case key. Source and
 * DeviceType bind to typed values, while Os stays a raw string.
 */
using Jil;

namespace Sony.Norraro.SpotifyAnalytics.Models
{
    public class StreamsApiObject
    {
        [JilDirective("user_id")]
        public string UserId { get; set; }
        [JilDirective("source_uri")]
        public string SourceUri { get; set; }
        [JilDirective("track_id")]
        public string TrackId { get; set; }
        [JilDirective("source")]
        public StreamSource Source { get; set; }
        [JilDirective("device_type")]
        public DeviceType DeviceType { get; set; }
        [JilDirective("os")]
        public string Os { get; set; }
    }
}
