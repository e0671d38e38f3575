/*
 * Wraps the list of track items returned for an artist's top tracks.
 */
using System.Collections.Generic;
using System.Net.Http;
using Flurl;
using Newtonsoft.Json;



namespace Sony.Norraro.DeezerAPI.Model
{
    public class TracksResponse
    {
        public List<TrackItem> data { get; set; }
    }
}
