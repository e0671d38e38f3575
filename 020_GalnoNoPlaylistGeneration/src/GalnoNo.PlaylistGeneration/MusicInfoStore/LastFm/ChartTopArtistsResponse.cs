/*
 * Top artists from the chart. The JsonProperty maps the "@attr" key, which is not a legal C# name,
 * onto Attr.
 */
using Newtonsoft.Json;

namespace Sony.Norraro.PlaylistGeneration.MusicInfoStore.LastFm
{
    public class ChartTopArtistsResponse
    {
        public Topartists Artists { get; set; }

	    [JsonProperty(PropertyName = "@attr")]
	    public Attr Attr { get; set; }
    }
}
