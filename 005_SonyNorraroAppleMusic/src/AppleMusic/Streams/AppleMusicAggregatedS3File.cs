/*
 * Plain data holder that describes one aggregated report file by its path, date, file type,
 * country, version, and distributor and vendor ids.
 */
namespace Sony.Norraro.AppleMusic.Streams
{
    using System;

    public class AppleMusicAggregatedS3File
    {
        public string FilePath { get; set; }

        public DateTime Date { get; set; }

        public int DistributorId { get; set; }

        public string Version { get; set; }

        public AppleS3FileType FileType { get; set; }

        public string Country { get; set; }

        public int VendorId { get; set; }
    }
}
