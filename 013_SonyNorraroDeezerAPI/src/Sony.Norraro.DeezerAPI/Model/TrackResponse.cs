/*
 * Deezer track detail with ISRC, duration as text, optional bpm and available countries, plus a
 * lighter form with only id, title and ISRC.
 */
using System.Collections.Generic;

namespace Sony.Norraro.DeezerAPI.Model
{
    public class TrackResponse
    {
        public string id { get; set; }
        public string title { get; set; }
        public string isrc { get; set; }
        public string duration { get; set; }
        public double? bpm { get; set; }
        public List<string> available_countries { get; set; }
        public DeezerArtist artist { get; set; }
    }

    public class TrackISRCResponse
    {
        /// <summary>
        /// Its id is a long, unlike the string id of TrackResponse.
        /// </summary>
        public long id { get; set; }
        public string title { get; set; }
        public string isrc { get; set; }
    }
}
