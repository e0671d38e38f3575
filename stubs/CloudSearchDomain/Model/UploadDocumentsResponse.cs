// Stands in for Amazon.CloudSearchDomain.Model.UploadDocumentsResponse of AWSSDK.CloudSearchDomain: what CloudSearch made of a batch.
using System.Net;

namespace Amazon.CloudSearchDomain.Model
{
    public class UploadDocumentsResponse
    {
        public HttpStatusCode HttpStatusCode { get; set; }
        public string Status { get; set; }
        public long Adds { get; set; }
        public long Deletes { get; set; }
    }
}
