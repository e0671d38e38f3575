/*
 * Reads Apple Music streaming statistics from the database and returns them as typed lists of
 * rows. Four query methods share one pattern. Each builds SQL that sums count columns per day,
 * country and ISRC, with optional country and distributor filters that drop out when their
 * argument is null. Each binds its arguments through an anonymous object on the shared
 * PetaPocoRepository instance. Two more methods use the read-only repository instance to find
 * which dates hold aggregated data for a given S3 file type. No method keeps state between calls,
 * so they can be called in any order.
 */
using Sony.Norraro.AppleMusic.Data.Streams;
using PetaPoco.Business;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Sony.Norraro.Contracts.Definitions;

namespace Sony.Norraro.AppleMusic
{
    /// <summary>
    /// Holds no fields; every method fetches the repository singleton itself, so an instance needs
    /// no setup before use.
    /// </summary>
    public class AppleMusicTrackStreamsManager
    {
        /// <summary>
        /// Returns summed stream counts split by gender and age band for the given ISRCs, one row
        /// per day, country and ISRC within an inclusive date range. The method contains no await,
        /// so the query runs synchronously on the calling thread and the returned task is already
        /// complete.
        /// </summary>
        public async Task<List<AppleMusicTrackDemographic>> GetTrackStreamDemographicsAsync(List<string> isrcs, DateTime startDate, DateTime endDate,
           string countryCode, SpotifyAnalyticsAccount? licensor = null)
        {
            PetaPocoRepository repo = PetaPocoRepository.Instance;
            // A null countryCode makes the first test true for every row, so all countries are
            // included. A null licensor becomes a null licensorId through the int? cast and lifts
            // the distributor filter; a set value is compared as its enum number against
            // DistributerId. The isrcs list is passed as one argument for the IN clause, and an
            // ISRC with no rows simply adds nothing to the result. Grouping is by Date,
            // CountryCode and ISRC only, so with no licensor the rows for the same day, country
            // and track from different distributors or vendors are added together.
            return repo.Fetch<AppleMusicTrackDemographic>(
                @"SELECT DistributerId, Date, CountryCode, ReportVendorId,
                ISRC, ReportDate,
                SUM(StreamsGenderFemaleAge0_17) as StreamsGenderFemaleAge0_17,
                SUM(StreamsGenderMaleAge0_17) as StreamsGenderMaleAge0_17,
                SUM(StreamsGenderUnknownAge0_17) as StreamsGenderUnknownAge0_17,
                SUM(StreamsGenderFemaleAge18_24) as StreamsGenderFemaleAge18_24,
                SUM(StreamsGenderMaleAge18_24) as StreamsGenderMaleAge18_24,
                SUM(StreamsGenderUnknownAge18_24) as StreamsGenderUnknownAge18_24,
                SUM(StreamsGenderFemaleAge25_34) as StreamsGenderFemaleAge25_34,
                SUM(StreamsGenderMaleAge25_34) as StreamsGenderMaleAge25_34,
                SUM(StreamsGenderUnknownAge_25_34) as StreamsGenderUnknownAge_25_34,
                SUM(StreamsGenderFemaleAge35_44) as StreamsGenderFemaleAge35_44,
                SUM(StreamsGenderMaleAge35_44) as StreamsGenderMaleAge35_44,
                SUM(StreamsGenderUnknownAge35_44) as StreamsGenderUnknownAge35_44,
                SUM(StreamsGenderFemaleAge45_54) as StreamsGenderFemaleAge45_54,
                SUM(StreamsGenderMaleAge45_54) as StreamsGenderMaleAge45_54,
                SUM(StreamsGenderUnknownAge45_54) as StreamsGenderUnknownAge45_54,
                SUM(StreamsGenderFemaleAge55_64) as StreamsGenderFemaleAge55_64,
                SUM(StreamsGenderMaleAge55_64) as StreamsGenderMaleAge55_64,
                SUM(StreamsGenderUnknownAge55_64) as StreamsGenderUnknownAge55_64,
                SUM(StreamsGenderFemaleAge60_plus) as StreamsGenderFemaleAge60_plus,
                SUM(StreamsGenderMaleAge60_plus) as StreamsGenderMaleAge60_plus,
                SUM(StreamsGenderUnknownAge60_plus) as StreamsGenderUnknownAge60_plus,
                SUM(StreamsGenderFemaleAgeUnknown) as StreamsGenderFemaleAgeUnknown,
                SUM(StreamsGenderMaleAgeUnknown) as StreamsGenderMaleAgeUnknown,
                SUM(StreamsGenderUnknownAgeUnknown) as StreamsGenderUnknownAgeUnknown
                FROM tblAppleMusicSongStreamDemographics
                WHERE (@countryCode IS NULL OR CountryCode = @countryCode) AND isrc IN (@isrcs)
                AND (@licensorId IS NULL OR DistributerId = @licensorId)
                AND Date >= @startDate AND Date <= @endDate
                GROUP BY Date, CountryCode, ISRC ",
                new { countryCode = countryCode, isrcs = isrcs, licensorId = (int?)licensor, startDate = startDate, endDate = endDate });
        }

        /// <summary>
        /// Uses the same filters, inclusive date bounds and grouping as the demographics query, but
        /// reads tblAppleMusicSongStreams and sums the total streams and the numbered container,
        /// device, end reason, offline and source counters. A start equal to the end returns only
        /// rows whose Date equals that value. Like the method above, it runs synchronously despite
        /// being async.
        /// </summary>
        public async Task<List<AppleMusicTrackStream>> GetTrackStreamAsync(List<string> isrcs, DateTime startDate, DateTime endDate,
            string countryCode, SpotifyAnalyticsAccount? licensor = null)
        {
            PetaPocoRepository repo = PetaPocoRepository.Instance;
            return repo.Fetch<AppleMusicTrackStream>(
                @"SELECT DistributerId, ReportDate, ReportVendorId, CountryCode, Date, ISRC,
                SUM(ActionType1) AS actionType1,
                SUM(ContainerSubtype0) AS ContainerSubtype0,
                SUM(ContainerSubtype1) AS ContainerSubtype1,
                SUM(ContainerSubtype2) AS ContainerSubtype2,
                SUM(ContainerSubtype3) AS ContainerSubtype3,
                SUM(ContainerSubtype4) AS ContainerSubtype4,
                SUM(ContainerSubtype5) AS ContainerSubtype5, 
                SUM(ContainerSubtype6) AS ContainerSubtype6,
                SUM(ContainerSubtype7) AS ContainerSubtype7,
                SUM(ContainerSubtype8) AS ContainerSubtype8, 
                SUM(ContainerSubtype9) AS ContainerSubtype9,
                SUM(ContainerSubtype10) AS ContainerSubtype10,
                SUM(ContainerSubtype11) AS ContainerSubtype11,
                SUM(ContainerType0) AS ContainerType0, 
                SUM(ContainerType1) AS ContainerType1, 
                SUM(ContainerType2) AS ContainerType2, 
                SUM(ContainerType3) AS ContainerType3, 
                SUM(ContainerType4) AS ContainerType4,
                SUM(DeviceOs0) AS DeviceOs0, 
                SUM(DeviceOs1) AS DeviceOs1, 
                SUM(DeviceOs2) AS DeviceOs2, 
                SUM(DeviceOs3) AS DeviceOs3, 
                SUM(DeviceOs4) AS DeviceOs4, 
                SUM(DeviceOs5) AS DeviceOs5, 
                SUM(DeviceOs6) AS DeviceOs6,
                SUM(DeviceType0) AS DeviceType0, 
                SUM(DeviceType1) AS DeviceType1, 
                SUM(DeviceType2) AS DeviceType2, 
                SUM(EndReason0) AS EndReason0, 
                SUM(EndReason1) AS EndReason1, 
                SUM(EndReason2) AS EndReason2, 
                SUM(Offline0) AS Offline0, 
                SUM(Offline1) AS Offline1, 
                SUM(Source0) AS Source0,  
                SUM(Source1) AS Source1, 
                SUM(Source2) AS Source2, 
                SUM(Source3) AS Source3, 
                SUM(Source4) AS Source4, 
                SUM(Streams) AS Streams 
                FROM tblAppleMusicSongStreams
                WHERE (@countryCode IS NULL OR CountryCode = @countryCode) AND isrc IN (@isrcs)
                AND (@licensorId IS NULL OR DistributerId = @licensorId)
                AND Date >= @startDate AND Date <= @endDate
                GROUP BY Date, CountryCode, ISRC ",
                new { countryCode = countryCode, isrcs = isrcs, licensorId = (int?)licensor, startDate = startDate, endDate = endDate });
        }

        /// <summary>
        /// Narrows the counters to one ISRC inside one container, read from
        /// tblAppleMusicSongContainerStreams. Because ISRC and container are both fixed by the
        /// WHERE clause, the grouping leaves one row per day and country. Unlike the two methods
        /// above, the distributor filter here takes a plain int? rather than the enum; it is bound
        /// under the licensorId name the SQL expects, and null again lifts the filter.
        /// </summary>
        public async Task<List<AppleMusicTrackContainerStream>> GetTrackContainerStreamAsync(string isrc, string containerId, DateTime startDate, DateTime endDate,
            string countryCode, int? distributerId = null)
        {
            PetaPocoRepository repo = PetaPocoRepository.Instance;
            return repo.Fetch<AppleMusicTrackContainerStream>(
                @"SELECT DistributerId, Date, CountryCode, ReportVendorId, ISRC, ContainerId,ContainerName, ContainerSubType, ReportDate,
                        SUM(ActionType1) AS actionType1,
                        SUM(ContainerType0) AS ContainerType0, 
                        SUM(ContainerType1) AS ContainerType1, 
                        SUM(ContainerType2) AS ContainerType2, 
                        SUM(ContainerType3) AS ContainerType3, 
                        SUM(ContainerType4) AS ContainerType4,
                        SUM(DeviceOs0) AS DeviceOs0, 
                        SUM(DeviceOs1) AS DeviceOs1, 
                        SUM(DeviceOs2) AS DeviceOs2, 
                        SUM(DeviceOs3) AS DeviceOs3, 
                        SUM(DeviceOs4) AS DeviceOs4, 
                        SUM(DeviceOs5) AS DeviceOs5, 
                        SUM(DeviceOs6) AS DeviceOs6,
                        SUM(DeviceType0) AS DeviceType0, 
                        SUM(DeviceType1) AS DeviceType1, 
                        SUM(DeviceType2) AS DeviceType2, 
                        SUM(EndReason0) AS EndReason0, 
                        SUM(EndReason1) AS EndReason1, 
                        SUM(EndReason2) AS EndReason2, 
                        SUM(Offline0) AS Offline0, 
                        SUM(Offline1) AS Offline1, 
                        SUM(Source0) AS Source0,  
                        SUM(Source1) AS Source1, 
                        SUM(Source2) AS Source2, 
                        SUM(Source3) AS Source3, 
                        SUM(Source4) AS Source4, 
                        SUM(Streams) AS Streams 
                        FROM tblAppleMusicSongContainerStreams
                        WHERE (@countryCode IS NULL OR CountryCode = @countryCode) AND isrc = @isrc AND ContainerId = @containerId
                        AND (@licensorId IS NULL OR DistributerId = @licensorId)
                        AND Date >= @startDate AND Date <= @endDate
                        GROUP BY Date, CountryCode, ISRC ",
                new { countryCode = countryCode, isrc = isrc, containerId = containerId, licensorId = distributerId, startDate = startDate, endDate = endDate });
        }

        /// <summary>
        /// Sums the same counters for every track in one container. The grouping still splits by
        /// ISRC, so a container holding three tracks gives up to three rows per day and country,
        /// and ISRC is not among the selected columns to tell those rows apart.
        /// </summary>
        public async Task<List<AppleMusicContainerStream>> GetContainerStreamsAsync(string containerId, DateTime startDate, DateTime endDate,
            string countryCode, int? distributerId = null)
        {
            PetaPocoRepository repo = PetaPocoRepository.Instance;
            return repo.Fetch<AppleMusicContainerStream>(
                @"SELECT DistributerId, Date, CountryCode, ReportVendorId, ContainerId,ContainerName, ContainerSubType, ReportDate,
                        SUM(ActionType1) AS actionType1,
                        SUM(ContainerType0) AS ContainerType0,
                        SUM(ContainerType1) AS ContainerType1,
                        SUM(ContainerType2) AS ContainerType2,
                        SUM(ContainerType3) AS ContainerType3,
                        SUM(ContainerType4) AS ContainerType4,
                        SUM(DeviceOs0) AS DeviceOs0,
                        SUM(DeviceOs1) AS DeviceOs1,
                        SUM(DeviceOs2) AS DeviceOs2,
                        SUM(DeviceOs3) AS DeviceOs3,
                        SUM(DeviceOs4) AS DeviceOs4,
                        SUM(DeviceOs5) AS DeviceOs5,
                        SUM(DeviceOs6) AS DeviceOs6,
                        SUM(DeviceType0) AS DeviceType0,
                        SUM(DeviceType1) AS DeviceType1,
                        SUM(DeviceType2) AS DeviceType2,
                        SUM(EndReason0) AS EndReason0,
                        SUM(EndReason1) AS EndReason1,
                        SUM(EndReason2) AS EndReason2,
                        SUM(Offline0) AS Offline0,
                        SUM(Offline1) AS Offline1,
                        SUM(Source0) AS Source0, 
                        SUM(Source1) AS Source1,
                        SUM(Source2) AS Source2,
                        SUM(Source3) AS Source3,
                        SUM(Source4) AS Source4,
                        SUM(Streams) AS Streams
                        FROM tblAppleMusicSongContainerStreams
                        WHERE (@countryCode IS NULL OR CountryCode = @countryCode)
                        AND ContainerId = @containerId
                        AND (@licensorId IS NULL OR DistributerId = @licensorId)
                        AND Date >= @startDate AND Date <= @endDate
                        GROUP BY Date, CountryCode, ISRC ",
                new { countryCode = countryCode, containerId = containerId, licensorId = distributerId, startDate = startDate, endDate = endDate });
        }

        /// <summary>
        /// Lists the aggregated-date records for one file type whose Date lies strictly between the
        /// bounds. Unlike the stream queries, both ends are excluded here, so a record dated
        /// exactly at startDate or endDate is left out. This method is synchronous and reads
        /// through the read-only instance.
        /// </summary>
        public List<AppleMusicAnalyticsAggregatedDate> GetDates(Streams.AppleS3FileType fileType, DateTime startDate, DateTime endDate)
        {
            PetaPocoRepository repo = PetaPocoRepository.ReadOnlyInstance;
            // The SQL starts at WHERE, so the select list and table come from the repository's
            // mapping of AppleMusicAnalyticsAggregatedDate. The enum is cast to int so it can be
            // compared with FileType as a number.
            return repo.Fetch<AppleMusicAnalyticsAggregatedDate>("WHERE Date > @startDate AND Date < @endDate AND FileType = @fileType",
                new { startDate = startDate, endDate = endDate, fileType = (int)fileType});
        }

        /// <summary>
        /// Returns the most recent Date recorded for the file type. The rows are sorted newest
        /// first, and only the first one is read.
        /// </summary>
        public DateTime GetLatestDates(Streams.AppleS3FileType fileType)
        {
            PetaPocoRepository repo = PetaPocoRepository.ReadOnlyInstance;
            return repo.FirstOrDefaultWithSql<AppleMusicAnalyticsAggregatedDate>("WHERE FileType = @fileType ORDER BY Date DESC",
                new { fileType = (int)fileType}).Date;
        }
    }
}
