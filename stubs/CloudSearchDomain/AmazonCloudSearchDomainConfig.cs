// Stands in for Amazon.CloudSearchDomain.AmazonCloudSearchDomainConfig of AWSSDK.CloudSearchDomain: the domain endpoint the client calls.
namespace Amazon.CloudSearchDomain
{
    public class AmazonCloudSearchDomainConfig
    {
        public string ServiceURL { get; set; }
    }
}
