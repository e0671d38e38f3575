// Stands in for Amazon.CloudSearchDomain.Model.UploadDocumentsRequest of AWSSDK.CloudSearchDomain: a batch of add/delete operations.
using System.IO;

namespace Amazon.CloudSearchDomain.Model
{
    public class UploadDocumentsRequest
    {
        public ContentType ContentType { get; set; }
        public Stream Documents { get; set; }
    }
}
