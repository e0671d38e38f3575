namespace Sony.Norraro.Contracts.Entities
{
    /// <summary>
    /// S3 Bucket Entity
    /// </summary>
    public class S3BucketReference
    {
        /// <summary>
        /// Bucket Name
        /// </summary>
        public string Bucket { get; set; }

        /// <summary>
        /// AWS Access Key
        /// </summary>
        public string AccessKey { get; set; }

        /// <summary>
        /// AWS Secret Key
        /// </summary>
        public string SecretKey { get; set; }

        /// <summary>
        /// Bucket Path (if specified)
        /// </summary>
        public string BucketPath { get; set; }
    }
}
