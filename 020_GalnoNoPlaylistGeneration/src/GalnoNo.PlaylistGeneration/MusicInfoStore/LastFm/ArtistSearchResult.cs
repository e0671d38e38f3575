/*
 * ArtistSearchItem is one artist hit and Artistmatches is the list of hits. Listeners and
 * Streamable stay strings, so numeric use needs parsing. Topartists reuses ArtistSearchItem as
 * well.
 */
using System.Collections.Generic;

namespace Sony.Norraro.PlaylistGeneration.MusicInfoStore.LastFm
{
    public class ArtistSearchItem
    {
        public string Name { get; set; }
        public string Listeners { get; set; }
        public string Mbid { get; set; }
        public string Url { get; set; }
        public string Streamable { get; set; }
        public List<Image> Image { get; set; }
    }

    public class Artistmatches
    {
        public List<ArtistSearchItem> Artist { get; set; }
    }
}
