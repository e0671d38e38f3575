/*
 * Holds a genre as a tag search record: its name, its application ID, the genre's LastFMTag value,
 * and this class's own name as TypeName.
 */
using Sony.Norraro.Contracts.Entities.Genre;

namespace Sony.Norraro.Search
{
    public class TagSearchIndexItem
    {
        public TagSearchIndexItem()
        {
        }

        public TagSearchIndexItem(Genre genre)
        {
            this.Name = genre.Name;
            this.ApplicationId = genre.ApplicationID;
            this.LastFm = genre.LastFMTag;
            this.TypeName = typeof(TagSearchIndexItem).Name;
        }

        public string Name { get; set; }
        public int ApplicationId { get; set; }
        public string LastFm { get; set; }
        public string TypeName { get; set; }
    }
}
