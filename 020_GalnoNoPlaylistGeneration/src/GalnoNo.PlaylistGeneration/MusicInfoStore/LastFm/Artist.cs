/*
 * Data holder for an artist from Last.fm: name, MBID, link, images, stats, similar artists, tags
 * and biography. Streamable and OnTour are kept as strings, so any flag check has to parse them.
 */
using System.Collections.Generic;

namespace Sony.Norraro.PlaylistGeneration.MusicInfoStore.LastFm
{
    public class Artist
    {
        public string Name { get; set; }
        public string Mbid { get; set; }
        public string Url { get; set; }
        public List<Image> Image { get; set; }
        public string Streamable { get; set; }
        public string OnTour { get; set; }
        public Stats Stats { get; set; }
        public Similar Similar { get; set; }
        public TagList Tags { get; set; }
        public Bio Bbio { get; set; }
    }
}
