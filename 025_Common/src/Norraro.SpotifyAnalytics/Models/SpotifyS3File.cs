/*
 * Describes one parsed report file: its S3 key, date, distributor id, version, file type and
 * country.
 */
using System;

namespace Sony.Norraro.SpotifyAnalytics.Models
{
    public class SpotifyS3File
    {
        public String FilePath { get; set; }
        public DateTime Date { get; set; }
        public int DistributorId { get; set; }
        public int Version { get; set; }
        public SpotifyS3FileType FileType { get; set; }
        public String Country { get; set; }
    }
}
