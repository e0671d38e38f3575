/*
 * Builds lists of chart dates and markets for Spotify charts and downloads and parses chart CSV
 * files into ChartItemCsv lists. Daily dates are generated locally, while weekly dates are scraped
 * from the chart web page's date picker with AngleSharp. A caller typically takes a date key from
 * GetAvailableChartDatesSinceLastUpdateAsync and a market from GetMarketsAsync, then passes both
 * to GetChartDataFromCsvAsync. That call downloads the CSV through a cached HttpClient, hands the
 * raw text to the response collector, and parses the rows according to the list type.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using AngleSharp;
using CacheCow.Client;
using CacheCow.Common;
using CsvHelper;
using CsvHelper.Configuration;
using Sony.Norraro.Contracts.Abstractions;
using Sony.Norraro.Contracts.Entities;
using Sony.Norraro.Core.ResponseCollector;
using Sony.Norraro.Core.SpotifyCharts.Api;
using Sony.Norraro.Core.SpotifyCharts.Data;
using Sony.Norraro.Core.SpotifyRegion;
using Sony.Norraro.DistributedCaching;
using Sony.Norraro.SpotifyWebAPI;

namespace Sony.Norraro.Core.SpotifyCharts
{
    /// <summary>
    /// The string fields are the URL path segments for list types and time windows, which
    /// BuildChartEntriesUrl puts into the download URL.
    /// </summary>
    public class SpotifyChartsApi
    {
        private readonly string _regionalListType = "regional";
        private readonly string _viralListType = "viral";
        private readonly string _timeWindowDaily = "daily";
        private readonly string _timeWindowWeekly = "weekly";
        private readonly int _regionalAmount = 200;
        private readonly int _viralAmount = 50;
        private readonly DistributedCacheHandler _distributedCacheHandler;
        private readonly DistributedCachingStore _distributedCachingStore;
        private readonly IApplicationInstanceManager _applicationInstanceManager;
        private readonly SpotifyRegionManager _spotifyRegionManager;
        private readonly ResponseCollector.ResponseCollector _responseCollector;

        public SpotifyChartsApi(DistributedCacheHandler distributedCacheHandler, 
            DistributedCachingStore distributedCachingStore,
            IApplicationInstanceManager applicationInstanceManager,
            SpotifyRegionManager spotifyRegionManager,
            ResponseCollector.ResponseCollector responseCollector)
        {
            _distributedCacheHandler = distributedCacheHandler;
            _distributedCachingStore = distributedCachingStore;
            _applicationInstanceManager = applicationInstanceManager;
            _spotifyRegionManager = spotifyRegionManager;
            _responseCollector = responseCollector;
        }

        /// <summary>
        /// Returns a map from each chart date to the key used in the chart URL; any window other
        /// than Daily goes to the web page scrape for weekly dates.
        /// </summary>
        public async Task<Dictionary<DateTime, string>> GetAvailableChartDatesSinceLastUpdateAsync(SpotifyChartsListType chartListType, string market,
            SpotifyChartsTimeWindow timeWindowType)
        {
            if (timeWindowType == SpotifyChartsTimeWindow.Daily) 
                return GetAllDailyDates(timeWindowType);
            
            return await GetAllWeeklyDatesAsync(market, chartListType);
        }

        /// <summary>
        /// Lists every day from today back to 2017-01-01 inclusive, newest first, so the result
        /// grows by one entry per day.
        /// </summary>
        private Dictionary<DateTime, string> GetAllDailyDates(SpotifyChartsTimeWindow timeWindowType)
        {
            var dates = new List<DateTime>();
            var targetDate = new DateTime(2017, 1, 1);
            for (var date = DateTime.Today.Date; date >= targetDate; date = date.AddDays(-1)) dates.Add(date);

            // With the daily window each value is the plain date, for example 2020-01-10 maps to
            // "2020-01-10".
            return dates.ToDictionary(d => d, d => GetApiDateFormat(d, timeWindowType));
        }

        /// <summary>
        /// Reads the week keys from the "latest" weekly page of the given list and market.
        /// </summary>
        private async Task<Dictionary<DateTime, string>> GetAllWeeklyDatesAsync(string market,
            SpotifyChartsListType listType)
        {
            market = market.ToLower();
            string chartListTypeString = Enum.GetName(typeof(SpotifyChartsListType), listType)?.ToLower();
            var url = "https://www.spotifycharts.com/" + chartListTypeString + "/" + market + "/weekly/latest";

            var browser = BrowsingContext.New(AngleSharp.Configuration.Default.WithDefaultLoader());

            var document = await browser.OpenAsync(url);

            // Each li in the date dropdown carries its URL key in data-value.
            var selectorString = "div[data-type=\"date\"] ul li";

            // Keys are parsed into dates by GetDateFromDateString, and ToDictionary throws if two
            // entries parse to the same date.
            return
                document.QuerySelectorAll(selectorString)
                    .Select(li => li.Attributes["data-value"]?.Value)
                    .ToDictionary(GetDateFromDateString, d => d);
        }

        /// <summary>
        /// For the weekly window the key is a range that ends on the date and starts seven days
        /// earlier, so 2020-01-10 gives "2020-01-03--2020-01-10".
        /// </summary>
        private string GetApiDateFormat(DateTime dateTime, SpotifyChartsTimeWindow timeWindowType)
        {
            var dateString = dateTime.ToString("yyyy-MM-dd");
            return timeWindowType == SpotifyChartsTimeWindow.Daily ? dateString : $"{dateTime.AddDays(-7):yyyy-MM-dd}--{dateString}";
        }

        /// <summary>
        /// A range key resolves to its end date, so "2020-01-03--2020-01-10" gives 2020-01-10,
        /// matching the date used by GetApiDateFormat.
        /// </summary>
        private DateTime GetDateFromDateString(string dateString)
        {
            if (dateString.Contains("--"))
            {
                var index = dateString.LastIndexOf("--", StringComparison.InvariantCultureIgnoreCase);
                if (DateTime.TryParse(dateString.Substring(index + 2), System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out DateTime result))
                    return result;
            }
            // Used for plain keys, or when the text after "--" does not parse; DateTime.Parse
            // throws if the whole string is not a date.
            return DateTime.Parse(dateString, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None);
        }

        /// <summary>
        /// Merges the regions configured in the applications with those reported by the region
        /// manager, then appends "global".
        /// </summary>
        public async Task<List<string>> GetMarketsAsync()
        {
            // Only two-letter region codes from the applications are kept.
            var applicationRegions = _applicationInstanceManager.GetApplications()
                .Select(a => a.SpotifyRegionCode)
                .Where(r => r.Length == 2).ToList();

            var availableSpotifyRegions = await _spotifyRegionManager.GetAvailableRegionsAsync();

            // Union compares case-sensitively, so the Distinct after lowercasing is what merges
            // "SE" and "se" into one entry.
            var allRegions = applicationRegions.Union(availableSpotifyRegions)
                .Select(r => r.ToLowerInvariant())
                .Distinct().ToList();

            // "global" is added after deduplication, so it always appears last in the list.
            allRegions.Add("global");

            return allRegions;
        }

        /// <summary>
        /// Returns null when the download is not CSV or has no rows, so callers must check for null
        /// before saving.
        /// </summary>
        public async Task<ChartDataSaveInformation> GetChartDataFromCsvAsync(SpotifyChartsListType chartListType,
            string market, string apiDateKey, DateTime date,
            SpotifyChartsTimeWindow timeWindowType)
        {
            var chartItemCsv = await GetChartEntriesFromCsvAsync(chartListType, market, timeWindowType, apiDateKey);
            if (chartItemCsv == null || !chartItemCsv.Any())
            {
                return null;
            }
            
            return new ChartDataSaveInformation
            {
                ChartsListType = chartListType,
                Market = market,
                ChartsTimeWindow = timeWindowType,
                Date = date,
                ChartItems = chartItemCsv
            };
        }

        /// <summary>
        /// Builds a new client for each request. Requests pass through the CacheCow CachingHandler
        /// backed by the distributed store, then SpotifyHttpMessageHandler, then the plain
        /// HttpClientHandler.
        /// </summary>
        private HttpClient GetDefaultClient()
        {
            CachingHandler cachingHandler = new CachingHandler(_distributedCachingStore)
            {
                InnerHandler = new SpotifyHttpMessageHandler()
                {
                    InnerHandler = new HttpClientHandler()
                }
            };

            return new HttpClient(cachingHandler);
        }

        /// <summary>
        /// The date argument is the URL key from the date map, for example "2020-01-10" or a weekly
        /// range.
        /// </summary>
        public async Task<List<ChartItemCsv>> GetChartEntriesFromCsvAsync(SpotifyChartsListType listType,
            string market, SpotifyChartsTimeWindow timeWindowType, string date)
        {
            var httpClient = GetDefaultClient();

            var requestUrl = BuildChartEntriesUrl(listType, market, timeWindowType, date);
            var request = new HttpRequestMessage(HttpMethod.Get, requestUrl);

            var response = await httpClient.SendAsync(request);

            // Any response that is not labelled text/csv yields null rather than an exception,
            // including the case where the content type is missing.
            if (response.Content?.Headers.ContentType?.MediaType != "text/csv")
                return null;

            var content = await response.Content.ReadAsStringAsync();
            // The raw body goes to the response collector under the "FetchSpotifyCharts" label
            // before it is parsed, so the text is passed on even if parsing later throws.
            _responseCollector.PrepareFile(requestUrl, "FetchSpotifyCharts", content);
            return GetChartDataFromCsv(content, listType);
        }

        /// <summary>
        /// Parses comma-separated rows into items, with the column layout chosen by the list type.
        /// </summary>
        private List<ChartItemCsv> GetChartDataFromCsv(string content, SpotifyChartsListType listType)
        {
            var resultData = new List<ChartItemCsv>();

            var stringReader = new StringReader(content);
            var config = new CsvHelper.Configuration.Configuration
            {
                Delimiter = ",",
                HasHeaderRecord = true
            };

            var parser = new CsvHelper.Factory().CreateParser(stringReader, config);
            var csv = new CsvReader(parser);
            // This Read advances past the first record, so the loop below never sees it.
            csv.Read();

            while (csv.Read())
            {
                var columns = csv.Context.Record;
                ChartItemCsv chartItemCsv;
                if (listType == SpotifyChartsListType.Regional)
                {
                    chartItemCsv = GetRegionalChartItemFromCsvLine(columns);
                }
                else
                {
                    chartItemCsv = GetViralChartItemFromCsvLine(columns);
                }

                // The track URL's https scheme is changed to http before SpotifyLink extracts the
                // track ID.
                chartItemCsv.TrackId =
                    new SpotifyLink(chartItemCsv.TrackUrl.Replace("https:", "http:"), false).ExtractTrackID();

                resultData.Add(chartItemCsv);
            }

            return resultData;
        }

        /// <summary>
        /// Regional layout: position, track, artist, stream count, URL. int.Parse throws on a
        /// non-numeric position or stream count.
        /// </summary>
        private ChartItemCsv GetRegionalChartItemFromCsvLine(string[] columns)
        {
            return new ChartItemCsv
            {
                Position = int.Parse(columns[0]),
                TrackName = columns[1].Replace("\"", ""),
                ArtistName = columns[2].Replace("\"", ""),
                NumberOfStreams = int.Parse(columns[3]),
                TrackUrl = columns[4]
            };
        }

        /// <summary>
        /// Viral rows have no stream column, so the URL is in the fourth column and NumberOfStreams
        /// is left unset.
        /// </summary>
        private ChartItemCsv GetViralChartItemFromCsvLine(string[] columns)
        {
            return new ChartItemCsv
            {
                Position = int.Parse(columns[0]),
                TrackName = columns[1].Replace("\"", ""),
                ArtistName = columns[2].Replace("\"", ""),
                TrackUrl = columns[3]
            };
        }

        private int GetMaxAmount(SpotifyChartsListType chartListType)
        {
            switch (chartListType)
            {
                case SpotifyChartsListType.Regional:
                    return _regionalAmount;
                case SpotifyChartsListType.Viral:
                    return _viralAmount;
                default:
                    throw new Exception("Unknown chartListType");
            }
        }

        private string BuildChartEntriesUrl(SpotifyChartsListType chartListType, string market,
            SpotifyChartsTimeWindow timeWindowType, string date)
        {
            var chartListTypeString = GetChartListType(chartListType);

            var timeWindowTypeString = GetChartTimeWindow(timeWindowType);

            return
                $"https://www.spotifycharts.com/{chartListTypeString}/{market}/{timeWindowTypeString}/{date}/download";
        }

        /// <summary>
        /// Values outside Daily and Weekly return an empty string, which leaves an empty segment in
        /// the URL.
        /// </summary>
        private string GetChartTimeWindow(SpotifyChartsTimeWindow timeWindowType)
        {
            switch (timeWindowType)
            {
                case SpotifyChartsTimeWindow.Daily:
                    return _timeWindowDaily;
                case SpotifyChartsTimeWindow.Weekly:
                    return _timeWindowWeekly;
                default:
                    return string.Empty;
            }
        }

        /// <summary>
        /// Values outside Regional and Viral return an empty string, which likewise leaves an empty
        /// URL segment.
        /// </summary>
        private string GetChartListType(SpotifyChartsListType listType)
        {
            switch (listType)
            {
                case SpotifyChartsListType.Regional:
                    return _regionalListType;
                case SpotifyChartsListType.Viral:
                    return _viralListType;
                default:
                    return string.Empty;
            }
        }
    }
}
