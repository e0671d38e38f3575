// Stands in for Amazon.CloudSearchDomain.Model.SearchRequest of AWSSDK.CloudSearchDomain: the parameters of a search.
namespace Amazon.CloudSearchDomain.Model
{
    public class SearchRequest
    {
        public string Query { get; set; }
        public string QueryParser { get; set; }
        public string QueryOptions { get; set; }
        public string FilterQuery { get; set; }
        public string Return { get; set; }
        public long? Size { get; set; }
        public long? Start { get; set; }
        public string Sort { get; set; }
        public string Cursor { get; set; }
    }
}
