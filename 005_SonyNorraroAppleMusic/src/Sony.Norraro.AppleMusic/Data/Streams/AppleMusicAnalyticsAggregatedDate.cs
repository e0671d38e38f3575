/*
 * Maps rows of tblAppleMusicAnalyticsDate through PetaPoco; lacking ExplicitColumns, every public
 * property here maps to a column of the same name.
 */
using PetaPoco;
using Sony.Norraro.AppleMusic.Streams;

using System;

namespace Sony.Norraro.AppleMusic.Data.Streams
{
    [TableName("tblAppleMusicAnalyticsDate")]
    public class AppleMusicAnalyticsAggregatedDate
    {
        public DateTime Date { get; set; }
        public int DistributerId { get; set; }
        public string CountryCode { get; set; }
        public AppleS3FileType FileType { get; set; }
        public int VendorId { get; set; }
    }
}
