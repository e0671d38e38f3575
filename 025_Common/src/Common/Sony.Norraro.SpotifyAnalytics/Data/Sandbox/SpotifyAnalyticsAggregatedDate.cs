/*
 * PetaPoco row type for the analytics date table, holding a date, distributer, country code, file
 * type and version; the file type is the SpotifyS3FileType enum from the Models namespace.
 */
using System;
using PetaPoco;
using Sony.Norraro.SpotifyAnalytics.Models;

namespace Sony.Norraro.SpotifyAnalytics.Data
{
    [TableName("tblSpotifyAnalyticsDate")]
    public class SpotifyAnalyticsAggregatedDate
    {
        public DateTime Date { get; set; }
        public int DistributerId { get; set; }
        public string CountryCode { get; set; }
        public SpotifyS3FileType FileType { get; set; }
        public int Version { get; set; }
    }
}
