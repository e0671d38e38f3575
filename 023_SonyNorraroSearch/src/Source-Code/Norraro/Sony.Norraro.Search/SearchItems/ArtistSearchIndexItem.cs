/*
 * Holds an artist's name, type name, and optional hotness and familiarity scores; nothing here
 * fills them.
 */
namespace Sony.Norraro.Search.SearchItems
{
    public class ArtistSearchIndexItem
    {
        public ArtistSearchIndexItem()
        {
        }

        public string Name { get; set; }
        public string TypeName { get; set; }
        public double? Hotness { get; set; }
        public double? Familiarity { get; set; }
    }
}
