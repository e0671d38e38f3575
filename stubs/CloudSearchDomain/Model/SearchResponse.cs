// Stands in for Amazon.CloudSearchDomain.Model.SearchResponse, Hits and Hit of AWSSDK.CloudSearchDomain: the documents a search found.
using System.Collections.Generic;
using System.Net;

namespace Amazon.CloudSearchDomain.Model
{
    public class SearchResponse
    {
        public HttpStatusCode HttpStatusCode { get; set; }
        public Hits Hits { get; set; }
    }

    public class Hits
    {
        public long Found { get; set; }
        public long Start { get; set; }
        public string Cursor { get; set; }
        public List<Hit> Hit { get; set; }
    }

    public class Hit
    {
        public string Id { get; set; }
        public Dictionary<string, List<string>> Fields { get; set; }
    }
}
