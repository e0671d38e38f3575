/*
 * Wraps an untyped fields object with a type and a string ID.
 */
namespace Sony.Norraro.Search.SearchItems
{
    public class SearchIndexDocument
    {
        public string Type { get; set; }
        public string Id { get; set; }
        public object Fields { get; set; }
    }
}
