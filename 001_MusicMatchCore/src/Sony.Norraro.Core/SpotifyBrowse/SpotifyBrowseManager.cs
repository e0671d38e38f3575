/*
 * Serves Spotify browse chart data per market and date, and counts playlists per category and
 * chart-position bracket. Most read methods share one pattern: they build a key from a prefix plus
 * region, date or category, try the distributed cache, and on a miss load from
 * SpotifyBrowseFactory and store the result. The two stats methods match each chart entry to an
 * account owner or an IsSony flag, then sort it into one of three position brackets.
 * SaveBrowseDataAsync writes a day's snapshot to the database, records the date, and evicts the
 * keys built from that region and date. Later reads then reload from the factory.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MoreLinq;
using PetaPoco;
using PetaPoco.Business;
using Sony.Norraro.Contracts.Abstractions;
using Sony.Norraro.Contracts.Entities;
using Sony.Norraro.Contracts.Entities.Buzz;
using Sony.Norraro.Core.EditorialPlaylists;
using Sony.Norraro.Core.SpotifyBrowse.Data;
using Sony.Norraro.Core.SpotifyRegion;
using Sony.Norraro.DistributedCaching;
using Sony.Norraro.SpotifyWebAPI.Model;
using Sony.Norraro.Utility.Extensions;

namespace Sony.Norraro.Core.SpotifyBrowse
{
    public class SpotifyBrowseManager
    {
        /// <summary>
        /// Shared with other processes through the distributed cache. Each getter below stores what
        /// it loads here, and the Clear methods remove the same keys.
        /// </summary>
        private readonly DistributedCacheHandler _cacheHandler;
        private readonly SpotifyBrowseFactory _spotifyBrowseFactory;
        private readonly EditorialPlaylistManager _editorialPlaylistManager;
        private readonly EditorialPlaylistStatsManager _editorialPlaylistStatsManager;
        private readonly IApplicationInstanceManager _applicationInstanceManager;
        private readonly SpotifyRegionManager _spotifyRegionManager;
        private readonly IBuzzAccountManager _buzzAccountManager;
        /// <summary>
        /// Prefixes for every cache key built here. The key builders append region and date, so
        /// changing a prefix abandons all existing entries.
        /// </summary>
        private readonly string _browseDatesCacheKey = "spotifyBrowseDates-2";
        private readonly string _browseUtcDatesCacheKey = "spotifyBrowseUtcDates-2";
        private readonly string _browseDataCacheKey = "spotifyBrowseData-2";
        private readonly string _browseCategoriesCacheKey = "spotifyBrowseCategories-2";
        private readonly string _browseMarketsCacheKey = "spotifyBrowseMarkets-2";
        /// <summary>
        /// Chart positions are 1-based. Position 1–10 falls in the first bracket, 11–20 in the
        /// second, and 21 or more in AfterBrackets.
        /// </summary>
        private readonly int _firstBracketLimit = 10;
        private readonly int _secondBracketLimit = 20;

        public SpotifyBrowseManager(SpotifyBrowseFactory spotifyBrowseFactory, DistributedCacheHandler distributedCacheHandler,
            EditorialPlaylistManager editorialPlaylistManager, EditorialPlaylistStatsManager editorialPlaylistStatsManager,
            IApplicationInstanceManager applicationInstanceManager, SpotifyRegionManager spotifyRegionManager, IBuzzAccountManager buzzAccountManager)
        {
            _spotifyBrowseFactory = spotifyBrowseFactory;
            _cacheHandler = distributedCacheHandler;

            _editorialPlaylistManager = editorialPlaylistManager;
            _editorialPlaylistStatsManager = editorialPlaylistStatsManager;
            _applicationInstanceManager = applicationInstanceManager;
            _spotifyRegionManager = spotifyRegionManager;
            _buzzAccountManager = buzzAccountManager;
        }

        /// <summary>
        /// Reads straight from the read-only database instance with no caching. It matches rows
        /// whose Date equals the argument exactly, so a value with a time component only matches
        /// rows stored with that same time.
        /// </summary>
        public List<SpotifyBrowseItem2> GetSpotifyBrowseData(DateTime date)
        {
            return PetaPocoRepository.ReadOnlyInstance.Fetch<SpotifyBrowseItem2>("WHERE Date=@0", date);
        }


        /// <summary>
        /// Caches per region, date and category, but the factory call receives only region and
        /// date. Every public caller passes no categoryId, so the key ends with an empty category
        /// segment. A null region throws inside the key builder.
        /// </summary>
        private async Task<List<SpotifyBrowseCategoryStatItem>> GetSpotifyBrowseChartsAsync(DateTime date, string region, string categoryId = null)
        {
            string cacheKey = GetBrowseDataCacheKey(region, date, categoryId);

            // The `as` cast yields null both on a cache miss and when the stored object has
            // another type, and either case triggers a reload.
            List<SpotifyBrowseCategoryStatItem> result = _cacheHandler.Get(cacheKey) as List<SpotifyBrowseCategoryStatItem>;

            if (result == null)
            {
                result = await _spotifyBrowseFactory.GetSpotifyBrowseCategoryStatsAsync(region, date);
                _cacheHandler.Put(cacheKey, result);
            }

            return result;
        }

        /// <summary>
        /// With region null or blank, the key uses the "_all" suffix. ignoreCache forces a reload
        /// and overwrites the cached value, which ClearCachesAsync relies on to get a fresh date
        /// list.
        /// </summary>
        public async Task<List<DateTime>> GetSpotifyBrowseDatesAsync(string region = null, bool ignoreCache = false)
        {
            string cacheKey = GetDateCacheKey(region);

            List<DateTime> dateTimes = _cacheHandler.Get(cacheKey) as List<DateTime>;

            if (dateTimes == null || ignoreCache)
            {
                dateTimes = await _spotifyBrowseFactory.GetSpotifyBrowseDatesAsync(region);
                _cacheHandler.Put(cacheKey, dateTimes);
            }

            return dateTimes;
        }

        /// <summary>
        /// Same cache pattern as GetSpotifyBrowseDatesAsync, but the cached value is a dictionary
        /// of DateTime pairs taken from the factory unchanged.
        /// </summary>
        public async Task<Dictionary<DateTime, DateTime>> GetSpotifyBrowseUtcDatesAsync(string region = null, bool ignoreCache = false)
        {
            string cacheKey = GetUtcDateCacheKey(region);

            Dictionary<DateTime, DateTime> dateTimes = _cacheHandler.Get(cacheKey) as Dictionary<DateTime, DateTime>;

            if (dateTimes == null || ignoreCache)
            {
                dateTimes = await _spotifyBrowseFactory.GetSpotifyBrowseUtcDatesAsync(region);
                _cacheHandler.Put(cacheKey, dateTimes);
            }

            return dateTimes;
        }

        /// <summary>
        /// The markets list has a single key with no region or date part, so it is cached once for
        /// all callers.
        /// </summary>
        public async Task<List<string>> GetSpotifyBrowseMarketsAsync()
        {
            string cacheKey = _browseMarketsCacheKey;

            List<string> markets = _cacheHandler.Get(cacheKey) as List<string>;

            if (markets == null)
            {
                markets = await _spotifyBrowseFactory.GetSpotifyBrowseMarketsAsync();
                _cacheHandler.Put(cacheKey, markets);
            }

            return markets;
        }

        /// <summary>
        /// A null region returns an empty list without touching the cache. Without this guard,
        /// GetCategoriesCacheKey would throw on region.ToUpper(). A blank but non-null region is
        /// not caught here.
        /// </summary>
        public async Task<List<SpotifyBrowseCategory>> GetSpotifyBrowseCategoriesAsync(string region)
        {
            if (region == null)
                return new List<SpotifyBrowseCategory>();

            string cacheKey = GetCategoriesCacheKey(region);

            List<SpotifyBrowseCategory> categories = _cacheHandler.Get(cacheKey) as List<SpotifyBrowseCategory>;

            if (categories == null)
            {
                categories = await _spotifyBrowseFactory.GetSpotifyBrowseCategoriesAsync(region);
                _cacheHandler.Put(cacheKey, categories);
            }

            return categories;
        }

        /// <summary>
        /// Builds overall stats for the application's region on one date. It totals the
        /// per-category counters from CalculateCategoryStatsAsync and groups the raw chart items by
        /// BuzzCategoryId for the owner spread.
        /// </summary>
        public async Task<SpotifyBrowseCategoryOverallStats> GetSpotifyBrowseCategoryStatsAsync(DateTime date, Application application)
        {
            List<SpotifyBrowseCategoryStatItem> browseItems = await GetSpotifyBrowseChartsAsync(date, application.SpotifyRegionCode);

            Dictionary<string, SpotifyBrowseCategoryStat> browseStats = await CalculateCategoryStatsAsync(browseItems, application);

            // Materialised once so the many Sum calls below enumerate a list rather than the
            // dictionary each time.
            List<KeyValuePair<string, SpotifyBrowseCategoryStat>> stats = browseStats.ToList();

            return new SpotifyBrowseCategoryOverallStats
            {
                Date = date,
                TotalPlaylistCount = stats.Sum(kvp => kvp.Value.PlaylistCount),
                TotalSonyPlaylists = new SonyAmounts
                {
                    SonyPlaylists = stats.Sum(kvp => kvp.Value.SonyPlaylists.SonyPlaylists),
                    LocalSonyPlaylists = stats.Sum(kvp => kvp.Value.SonyPlaylists.LocalSonyPlaylists),
                },
                TotalSonyPlaylistsInFirstBracket = new SonyAmounts
                {
                    SonyPlaylists = stats.Sum(kvp => kvp.Value.SonyPlaylistsInFirstBracket.SonyPlaylists),
                    LocalSonyPlaylists = stats.Sum(kvp => kvp.Value.SonyPlaylistsInFirstBracket.LocalSonyPlaylists),
                },
                TotalSonyPlaylistsInSecondBracket = new SonyAmounts
                {
                    SonyPlaylists = stats.Sum(kvp => kvp.Value.SonyPlaylistsInSecondBracket.SonyPlaylists),
                    LocalSonyPlaylists = stats.Sum(kvp => kvp.Value.SonyPlaylistsInSecondBracket.LocalSonyPlaylists),
                },
                TotalSonyPlaylistsAfterBrackets = new SonyAmounts
                {
                    SonyPlaylists = stats.Sum(kvp => kvp.Value.SonyPlaylistsAfterBrackets.SonyPlaylists),
                    LocalSonyPlaylists = stats.Sum(kvp => kvp.Value.SonyPlaylistsAfterBrackets.LocalSonyPlaylists),
                },
                CategoryStats = browseStats,
                OwnerSpread = browseItems
                    .GroupBy(b => b.BuzzCategoryId)
                    .Select(
                        b => new OwnerAmount
                        {
                            BuzzCategoryId = b.Key,
                            BuzzCategoryName = b.First().BuzzCategoryName,
                            Amount = b.Count()
                        })
                    .OrderByDescending(p => p.Amount).ToList()
            };
        }

        /// <summary>
        /// Returns one entry per CategoryId. PlaylistCount counts every chart item in that
        /// category. The owner counters count only items whose OwnerUsername matches a known
        /// account.
        /// </summary>
        private async Task<Dictionary<string, SpotifyBrowseCategoryStat>> CalculateCategoryStatsAsync(List<SpotifyBrowseCategoryStatItem> browseItems, Application application)
        {
            var browseStats = new Dictionary<string, SpotifyBrowseCategoryStat>();

            var page = 1;

            // Usernames are matched case-insensitively. ToDictionary throws if two accounts share
            // a username that differs only by case.
            Dictionary<string, BuzzUser> buzzUsers = (await _buzzAccountManager.GetBuzzUsersAsync(page, 1))
                .ToDictionary(k => k.Username, v => v, StringComparer.InvariantCultureIgnoreCase);

            foreach (SpotifyBrowseCategoryStatItem browseItem in browseItems)
            {
                // A new category entry gets all four counter objects up front, so the increments
                // below never hit a null.
                if (!browseStats.ContainsKey(browseItem.CategoryId))
                {
                    browseStats.Add(browseItem.CategoryId, new SpotifyBrowseCategoryStat());
                    browseStats[browseItem.CategoryId].SonyPlaylists = new SonyAmounts();
                    browseStats[browseItem.CategoryId].SonyPlaylistsInFirstBracket = new SonyAmounts();
                    browseStats[browseItem.CategoryId].SonyPlaylistsInSecondBracket = new SonyAmounts();
                    browseStats[browseItem.CategoryId].SonyPlaylistsAfterBrackets = new SonyAmounts();
                }
                // Name and id are rewritten on every item, so the name from the last item of the
                // category wins.
                browseStats[browseItem.CategoryId].CategoryName = browseItem.CategoryName;
                browseStats[browseItem.CategoryId].CategoryId = browseItem.CategoryId;
                browseStats[browseItem.CategoryId].PlaylistCount++;

                // Owner lookup by username. An item with no matching account adds to PlaylistCount
                // only.
                BuzzUser owningUser = buzzUsers.GetValueOrDefault(browseItem.OwnerUsername);
                if(owningUser != null)
                {
                    browseStats[browseItem.CategoryId].SonyPlaylists.SonyPlaylists++;
                    // Local means the owner's CountryCode equals the application's region code,
                    // compared case-sensitively. This differs from the top-list method, which
                    // compares case-insensitively.
                    var isInLocalMarket = owningUser.CountryCode == application.SpotifyRegionCode;
                    if (isInLocalMarket){
                        browseStats[browseItem.CategoryId].SonyPlaylists.LocalSonyPlaylists++;
                    }
                    // Exactly one bracket counter is incremented per matched item. For example,
                    // position 10 goes to the first bracket, 11 to the second, and 21 to
                    // AfterBrackets.
                    if (browseItem.Position <= _firstBracketLimit)
                    {
                        browseStats[browseItem.CategoryId].SonyPlaylistsInFirstBracket.SonyPlaylists++;
                        if (isInLocalMarket){
                            browseStats[browseItem.CategoryId].SonyPlaylistsInFirstBracket.LocalSonyPlaylists++;
                        }
                    }
                    else if (browseItem.Position <= _secondBracketLimit)
                    {
                        browseStats[browseItem.CategoryId].SonyPlaylistsInSecondBracket.SonyPlaylists++;
                        if (isInLocalMarket){
                            browseStats[browseItem.CategoryId].SonyPlaylistsInSecondBracket.LocalSonyPlaylists++;
                        }
                    }
                    else
                    {
                        browseStats[browseItem.CategoryId].SonyPlaylistsAfterBrackets.SonyPlaylists++;
                        if (isInLocalMarket){
                             browseStats[browseItem.CategoryId].SonyPlaylistsAfterBrackets.LocalSonyPlaylists++;
                        }
                    }
                }
            }

            return browseStats;
        }

        /// <summary>
        /// Builds the chart for one category. It counts IsSony items per bracket, looks up each
        /// playlist's follower count for the date, and tallies owner categories. The counter
        /// objects and OwnerSpread start empty, so an empty chart still returns zeroed totals.
        /// </summary>
        public async Task<SpotifyBrowseTopList> GetSpotifyBrowseCategoryTopListAsync(Application application, string categoryId, DateTime date)
        {
            var browseTopList = new SpotifyBrowseTopList
            {
                CategoryId = categoryId,
                ApplicationId = application.ID,
                SonyPlaylists = new SonyAmounts(),
                SonyPlaylistsInFirstBracket = new SonyAmounts(),
                SonyPlaylistsInSecondBracket = new SonyAmounts(),
                SonyPlaylistsAfterBrackets = new SonyAmounts(),
                OwnerSpread = new List<OwnerAmount>()
            };

            string region = application.SpotifyRegionCode;

            // The category name is looked up case-insensitively in the cached category list. If
            // nothing matches, CategoryName becomes an empty string instead of null.
            SpotifyBrowseCategory category = (await GetSpotifyBrowseCategoriesAsync(region))
                .FirstOrDefault(c => c.CategoryId.Equals(categoryId, StringComparison.InvariantCultureIgnoreCase));

            browseTopList.CategoryName = category?.CategoryName ?? string.Empty;

            browseTopList.Items = await _spotifyBrowseFactory.GetSpotifyBrowseTopListAsync(region, categoryId, date);

            var statDate = date;

            // Playlist ids for the whole chart are extracted first so stats load in one call. The
            // range is from statDate to statDate.
            var playlistIds = browseTopList.Items.Select(t => new SpotifyLink(t.PlaylistURI).ExtractPlaylistID()).ToList();
            List<PlaylistStat> allstats =
                await _editorialPlaylistStatsManager.GetPlaylistStatsAsync(playlistIds, statDate, statDate);

            using (List<SpotifyBrowseTopListItem>.Enumerator enumerator = browseTopList.Items.GetEnumerator())
                while (enumerator.MoveNext())
                {
                    SpotifyBrowseTopListItem chartItem = enumerator.Current;

                    // Local here means the playlist's own market equals the region, ignoring case.
                    bool isCountryMarket = chartItem.PlaylistMarket.Equals(region, StringComparison.InvariantCultureIgnoreCase);

                    //Now do the aggregate stats
                    if (chartItem.IsSony)
                    {
                        browseTopList.SonyPlaylists.SonyPlaylists++;
                        if (isCountryMarket)
                        {
                            browseTopList.SonyPlaylists.LocalSonyPlaylists++;
                        }

                        if (chartItem.Position <= _firstBracketLimit)
                        {
                            browseTopList.SonyPlaylistsInFirstBracket.SonyPlaylists++;
                            if (isCountryMarket)
                            {
                                browseTopList.SonyPlaylistsInFirstBracket.LocalSonyPlaylists++;
                            }
                        }
                        else if (chartItem.Position <= _secondBracketLimit)
                        {
                            browseTopList.SonyPlaylistsInSecondBracket.SonyPlaylists++;
                            if (isCountryMarket)
                            {
                                browseTopList.SonyPlaylistsInSecondBracket.LocalSonyPlaylists++;
                            }
                        }
                        else
                        {
                            browseTopList.SonyPlaylistsAfterBrackets.SonyPlaylists++;
                            if (isCountryMarket)
                            {
                                browseTopList.SonyPlaylistsAfterBrackets.LocalSonyPlaylists++;
                            }
                        }
                    }
 
                    // The stat must match the playlist id and also have the same day-of-month as
                    // statDate. Month and year are not compared.
                    PlaylistStat stat = allstats.FirstOrDefault(p => p.PlaylistId == new SpotifyLink(chartItem.PlaylistURI).ExtractPlaylistID() && p.Date.Day == statDate.Day);
                    // Subscribers becomes Followers as an int?. It stays null when no matching
                    // stat exists.
                    chartItem.Followers = (int?)stat?.Subscribers;

                    // AllBrowseMarkets is set only when the comma-separated string has content.
                    // Otherwise it keeps its previous value.
                    if (!string.IsNullOrWhiteSpace(chartItem.BrowseMarketString))
                        chartItem.AllBrowseMarkets = chartItem.BrowseMarketString.Split(',');

                    // Tallies items by BuzzCategoryId with a linear search: it increments an
                    // existing entry or adds one with Amount 1. For example, three items in
                    // category A and one in B give A=3 and B=1.
                    if (browseTopList.OwnerSpread.Any(o =>
                        o.BuzzCategoryId == chartItem.BuzzCategoryId))
                    {
                        browseTopList.OwnerSpread.First(o =>
                            o.BuzzCategoryId == chartItem.BuzzCategoryId).Amount++;
                    }
                    else
                    {
                        browseTopList.OwnerSpread.Add(new OwnerAmount
                        {
                            Amount = 1,
                            BuzzCategoryId = chartItem.BuzzCategoryId,
                            BuzzCategoryName = chartItem.BuzzCategoryName
                        });
                    }
                }

            // Sorted once after the loop, largest Amount first.
            browseTopList.OwnerSpread = browseTopList.OwnerSpread.OrderByDescending(o => o.Amount).ToList();
            return browseTopList;
        }

        /// <summary>
        /// A pass-through to the factory with no caching.
        /// </summary>
        public async Task<List<SpotifyBrowseTopListItem>> GetSpotifyBrowseForExportAsync(string market, DateTime date)
        {
            return await _spotifyBrowseFactory.GetSpotifyBrowseForExportAsync(market, date);
        }

        /// <summary>
        /// Null or blank regions map to the "_all" suffix. Other regions are upper-cased, so "se"
        /// and "SE" share the key "spotifyBrowseDates-2_SE".
        /// </summary>
        private string GetDateCacheKey(string region)
        {
            if (string.IsNullOrWhiteSpace(region))
                return $"{_browseDatesCacheKey}_all";
            return $"{_browseDatesCacheKey}_{region.ToUpper()}";
        }

        private string GetUtcDateCacheKey(string region)
        {
            if (string.IsNullOrWhiteSpace(region))
                return $"{_browseUtcDatesCacheKey}_all";
            return $"{_browseUtcDatesCacheKey}_{region.ToUpper()}";
        }

        /// <summary>
        /// There is no null guard. Callers must pass a non-null region, or ToUpper throws.
        /// </summary>
        private string GetCategoriesCacheKey(string region)
        {
            return $"{_browseCategoriesCacheKey}_1_{region.ToUpper()}";
        }

        /// <summary>
        /// The key format is prefix_REGION_yyyy-MM-dd_category. A null category leaves a trailing
        /// underscore, which is the form the Clear methods remove.
        /// </summary>
        private string GetBrowseDataCacheKey(string region, DateTime date, string categoryId)
        {
            return $"{_browseDataCacheKey}_{region.ToUpper()}_{date:yyyy-MM-dd}_{categoryId}";
        }

        /// <summary>
        /// Evicts the date keys, UTC-date keys, category keys and whole-day browse-data keys for
        /// every region known from applications or available regions. Category-specific browse-data
        /// keys are not removed here.
        /// </summary>
        public async Task ClearCachesAsync()
        {
            // Reloads the stored dates, bypassing the cache, so the browse-data keys for every
            // stored date can be built below.
            List<DateTime> dates = await GetSpotifyBrowseDatesAsync(null, true);
            List<Application> applications = _applicationInstanceManager.GetApplications();
            var applicationRegions = applications.Select(a => a.SpotifyRegionCode).Distinct().ToList();
            List<string> applicableRegions = await _spotifyRegionManager.GetAvailableRegionsAsync();

            // The case-insensitive Distinct removes regions differing only by case. They would map
            // to the same upper-cased keys anyway.
            IEnumerable<string> regions = applicationRegions
                .Union(applicableRegions)
                .Distinct(StringComparer.InvariantCultureIgnoreCase);

            _cacheHandler.Remove(GetDateCacheKey(null));
            _cacheHandler.Remove(GetUtcDateCacheKey(null));

            foreach (string region in regions)
            {
                _cacheHandler.Remove(GetDateCacheKey(region));
                _cacheHandler.Remove(GetUtcDateCacheKey(region));
                _cacheHandler.Remove(GetCategoriesCacheKey(region));
                foreach (DateTime date in dates)
                {
                    _cacheHandler.Remove(GetBrowseDataCacheKey(region, date, null));
                }
            }
        }

        /// <summary>
        /// Called after new data is saved. It drops that region's and the "_all" date lists, the
        /// whole-day browse-data key for the date, and the region's categories.
        /// </summary>
        private void ClearCaches(string region, DateTime date)
        {
            _cacheHandler.Remove(GetDateCacheKey(region));
            _cacheHandler.Remove(GetDateCacheKey(null));
            _cacheHandler.Remove(GetBrowseDataCacheKey(region, date, null));
            _cacheHandler.Remove(GetCategoriesCacheKey(region));
            _cacheHandler.Remove(GetUtcDateCacheKey(region));
            _cacheHandler.Remove(GetUtcDateCacheKey(null));
        }

        /// <summary>
        /// Removes the browse-data key for a single category on the given date.
        /// </summary>
        private void ClearCategoryCache(string region, DateTime date, string category)
        {
            _cacheHandler.Remove(GetBrowseDataCacheKey(region, date, category));
        }

        /// <summary>
        /// Flattens the playlists per category into rows. Each playlist gets a 1-based Position
        /// from its index in its category list, so the first playlist is position 1. Rows for all
        /// categories are inserted in one bulk insert.
        /// </summary>
        public async Task SaveBrowseDataAsync(IDictionary<string, List<SimplifiedPlaylist>> playlistsPerCategory, DateTime today, string region)
        {
            List<SpotifyBrowseItem2> spotifyBrowseItems = playlistsPerCategory
                .SelectMany(c => c.Value.Index().Select(p => new SpotifyBrowseItem2
                {
                    Category = c.Key,
                    Date = today,
                    Market = region,
                    PlaylistId = p.Value.id,
                    PlaylistName = p.Value.name,
                    Position = p.Key + 1
                }))
                .ToList();

            // The insert and the date registration are skipped when there are no rows. Caches are
            // cleared either way.
            if (spotifyBrowseItems.Any())
            {
                // Uses the writable repository instance, unlike the read-only instance used by
                // GetSpotifyBrowseData.
                PetaPocoRepository.Instance.Db.BulkInsert(spotifyBrowseItems);
                await _spotifyBrowseFactory.SetSpotifyBrowseDateAsync(region, today);
            }

            ClearCaches(region, today);
            // Evicts per-category keys for each inserted row's category. A category with several
            // rows is removed repeatedly, which has no further effect.
            spotifyBrowseItems.Select(i => i.Category).ForEach(c => ClearCategoryCache(region, today, c));
        }

        /// <summary>
        /// A pass-through to the factory for one playlist URI over a date range, with no caching.
        /// </summary>
        public async Task<List<SpotifyBrowseCategorySimpleStatItem>> GetSpotifyBrowsePlaylistsAsync(string playlistUri, DateTime startDate, DateTime endDate)
        {
            return await _spotifyBrowseFactory.GetSpotifyBrowsePlaylistsSimpleItemAsync(playlistUri, startDate, endDate);
        }

        /// <summary>
        /// Uses the single date as both the start and the end of the factory's range.
        /// </summary>
        public async Task<List<SpotifyBrowseCategoryStatItem>> GetSpotifyBrowsePlaylistsSummaryAsync(DateTime date, List<string> playlistIds)
        {
            return await _spotifyBrowseFactory.GetSpotifyBrowsePlaylistsSummaryAsync(playlistIds, date, date);
        }
        /// <summary>
        /// The name uses the fixed "global" label and the date as yyyy-MM-dd, whatever market the
        /// export covers.
        /// </summary>
        public string GetSpotifyBrowseExportFileName(DateTime browseDate)
        {
            return $"SpotifyBrowse-global-{browseDate:yyyy-MM-dd}.xlsx";
        }

        /// <summary>
        /// A fixed S3 bucket name that does not vary by market or date.
        /// </summary>
        public string SpotifyBrowseS3BucketName => "norraro-spotify-browse-export";
    }
}
