// Stands in for Amazon.CloudSearchDomain.ContentType of AWSSDK.CloudSearchDomain: the format of an uploaded document batch.
using Amazon.Runtime;

namespace Amazon.CloudSearchDomain
{
    public class ContentType : ConstantClass
    {
        public static readonly ContentType ApplicationJson = new ContentType("application/json");

        public ContentType(string value)
            : base(value)
        {
        }
    }
}
