/*
 * Models per-track audio feature values and the response that wraps a list of them. Most numeric
 * fields are nullable, so a value absent from the payload stays null instead of turning into zero.
 * The exception is duration_ms, which is a plain int.
 */
using System.Collections.Generic;

namespace Sony.Norraro.SpotifyWebAPI.Model
{
    public class TrackAudioFeature
    {
        public double? danceability { get; set; }
        public double? energy { get; set; }
        public int? key { get; set; }
        public double? loudness { get; set; }
        public int? mode { get; set; }
        public double? speechiness { get; set; }
        public double? acousticness { get; set; }
        public double? instrumentalness { get; set; }
        public double? liveness { get; set; }
        public double? valence { get; set; }
        public double? tempo { get; set; }
        public string type { get; set; }
        public string id { get; set; }
        public string uri { get; set; }
        public string track_href { get; set; }
        public string analysis_url { get; set; }
        /// <summary>
        /// Not nullable, so a missing duration is left at 0 and looks the same as a real zero.
        /// </summary>
        public int duration_ms { get; set; }
        public int? time_signature { get; set; }
    }

    public class AudioFeatureResponse
    {
        public List<TrackAudioFeature> audio_features { get; set; }
    }
}
