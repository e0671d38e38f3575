/*
 * Extends S3BucketReference with the region name as a plain string.
 */
namespace Sony.Norraro.Contracts.Entities
{
    public class S3BucketReferenceWithRegion: S3BucketReference
    {
        public string Region { get; set; }
    }
}
