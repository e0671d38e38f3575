/*
 * Serves editorial playlist subscriber statistics by putting a distributed cache in front of the
 * stats factory, which holds the stored rows. A per-playlist read first looks up one cache entry
 * per playlist ID for the exact start and end window. Only playlists with no cached rows are then
 * fetched from the factory, and each fetched group is cached under the same key. When no end date
 * is given, the window ends at the last-modified date recorded for the PlaylistStat entity type,
 * so the cache keys change each time that date moves. Combined and add calls pass straight through
 * to the factory.
 */
namespace Sony.Norraro.Core.EditorialPlaylists
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading.Tasks;
    using Sony.Norraro.Contracts.Abstractions;
    using Sony.Norraro.Contracts.Definitions;
    using Sony.Norraro.Contracts.Entities;
    using Sony.Norraro.Core.LastModified;
    using Sony.Norraro.DistributedCaching;

    public class EditorialPlaylistStatsManager
    {
        private readonly EditorialPlaylistStatsFactory _editorialStatsPlaylistFactory;
        private readonly DistributedCacheHandler _cacheHandler;
        private readonly LastModifiedManager _lastModifiedManager;

        public EditorialPlaylistStatsManager(EditorialPlaylistStatsFactory editorialStatsPlaylistFactory, DistributedCacheHandler cacheHandler, LastModifiedManager lastModifiedManager)
        {
            this._editorialStatsPlaylistFactory = editorialStatsPlaylistFactory;
            this._cacheHandler = cacheHandler;
            this._lastModifiedManager = lastModifiedManager;
        }

        public async Task AddEditorialPlaylistSubscriptionStatisticAsync(List<PlaylistStat> editorialPlaylists)
        {
            await this._editorialStatsPlaylistFactory.AddPlaylistSubscriberStatisticsAsync(editorialPlaylists);
        }

        public async Task<Dictionary<DateTime, uint>> GetCombinedEditorialPlaylistSubscriptionStatisticAsync(List<SpotifyLink> playlists, DateTime? startDate = null, DateTime? endDateTime = null)
        {
            // The window defaults to a start fifteen days before the current local time, with the
            // time of day kept; a null end date is passed on to the factory unchanged.
            var actualStartDate = startDate ?? DateTime.Now.AddDays(-15);
                
            return await this._editorialStatsPlaylistFactory.GetCombinedPlaylistStatsAsync(playlists, actualStartDate, endDateTime);
        }

        public async Task<List<CombinedStat>> GetCombinedPlaylistStatsAsync(string spotifyUsername, DateTime? startDate = null, DateTime? endDate = null)
        {
            return await this._editorialStatsPlaylistFactory.GetCombinedPlaylistStatsAsync(spotifyUsername, startDate, endDate);
        }
        /// <summary>
        /// The window starts at midnight two days before today, and the ID-based overload picks the
        /// end date.
        /// </summary>
        public async Task<List<EditorialPlaylistWithStats>> GetPlaylistStatsAsync(List<EditorialPlaylist> playlists)
        {
            return await this.GetPlaylistStatsAsync(playlists, DateTime.Today.AddDays(-2));
        }

        /// <summary>
        /// Returns cached rows plus freshly fetched rows for the requested IDs. With ignoreCache
        /// set, the cache lookup is skipped, but fetched groups are still written back to the
        /// cache. An ID with no stored rows is never cached, so it goes to the factory on every
        /// call.
        /// </summary>
        public async Task<List<PlaylistStat>> GetPlaylistStatsAsync(IEnumerable<string> playlistsIds, DateTime startDate, DateTime? endDateParam = null, bool ignoreCache = false)
        {
            // The end date is part of each cache key, so a newer import date produces new keys and
            // older entries stop being read.
            var endDateTime = endDateParam ?? this.GetLatestStatsImportDate();

            var cachedStats = new List<PlaylistStat>();
            if (!ignoreCache)
            {
                cachedStats = this.GetCachedPlaylistStats(playlistsIds, startDate, endDateTime);
            }

            var allStats = new List<PlaylistStat>();
            // An ID counts as cached when at least one cached row carries it; Except also drops
            // repeated IDs.
            var missingPlaylistids = playlistsIds.Except(cachedStats.Select(p => p.PlaylistId)).ToList();
            cachedStats.ForEach(allStats.Add);

            if (missingPlaylistids.Any())
            {
                // Only the missing IDs go to the factory, with the same window that was used to
                // build the cache keys.
                var missingStats = await this._editorialStatsPlaylistFactory.GetStatsAsync(missingPlaylistids.Distinct().ToList(), startDate, endDateTime);
                // Rows are grouped by playlist so that each playlist's rows go into its own cache
                // entry, the same shape GetCachedPlaylistStats reads back.
                foreach (var playlistStats in missingStats
                    .GroupBy(s => s.PlaylistId)
                    .ToDictionary(k => k.Key, v => v.ToList()))
                {

                    allStats.AddRange(playlistStats.Value);
                    var cacheKey = this.BuildCacheKey(playlistStats.Key, startDate, endDateTime);
                    this._cacheHandler.Put(cacheKey, playlistStats.Value);
                }
            }

            return allStats.ToList();
        }

        public async Task<List<EditorialPlaylistWithStats>> GetPlaylistStatsAsync(List<EditorialPlaylist> playlists, DateTime startDate, DateTime? endDateParam = null)
        {
            var editorialPlaylistStats = new List<EditorialPlaylistWithStats>();

            // Despite its name, this variable holds stat rows, not IDs.
            var playlistIds = await this.GetPlaylistStatsAsync(
                playlists.Select(p => p.SpotifyLink.ExtractPlaylistID()).ToList(),
                startDate,
                endDateParam);

            var statsPerPlaylist = playlistIds
                .GroupBy(k => k.PlaylistId)
                .ToDictionary(k => k.Key, v => v.ToList());

            // Produces one entry per input playlist, in input order. A playlist with no rows gets
            // an empty Stats list instead of being left out, and playlists that share an extracted
            // ID receive the same list instance.
            foreach (var x in playlists)
            {
                List<PlaylistStat> playlistStats;
                var newPlaylistKey = x.SpotifyLink.ExtractPlaylistID();
                if (statsPerPlaylist.TryGetValue(newPlaylistKey, out playlistStats))
                {
                   
                    editorialPlaylistStats.Add(new EditorialPlaylistWithStats { Playlist = x, Stats = playlistStats });
                }
                else
                {
                    editorialPlaylistStats.Add(new EditorialPlaylistWithStats { Playlist = x, Stats = new List<PlaylistStat>() });
                }
            }

            return editorialPlaylistStats;
        }

        /// <summary>
        /// Passes null as the application argument and asks for the date recorded for the
        /// PlaylistStat entity type.
        /// </summary>
        private DateTime GetLatestStatsImportDate()
        {
         return this._lastModifiedManager.GetLastModifyDate(null, EntityType.PlaylistStat);
        }

        private List<PlaylistStat> GetCachedPlaylistStats(IEnumerable<string> playlistIds, DateTime startDate, DateTime endDateTime)
        {
            // ToList on a ConcurrentBag gives no guaranteed order, so the rows need not follow the
            // order of the input IDs.
            var cachedStats = new System.Collections.Concurrent.ConcurrentBag<PlaylistStat>();
            // All keys are fetched in one batched cache call. IDs are made distinct for that
            // request, but the loop below walks the original sequence, so an ID given twice adds
            // its cached rows twice.
            var cacheKeys = playlistIds.Distinct().Select(p => this.BuildCacheKey(p, startDate, endDateTime));
            var cachePlaylistStats = this._cacheHandler.Get(cacheKeys);

            foreach (var playlistId in playlistIds)
            {
                var cacheKey = this.BuildCacheKey(playlistId, startDate, endDateTime);
                if (cachePlaylistStats.ContainsKey(cacheKey))
                {
                    // Entries that are absent, null or not a List of PlaylistStat are skipped,
                    // which leaves that ID to be fetched.
                    var stats = cachePlaylistStats[cacheKey] as List<PlaylistStat>;
                    if (stats != null)
                    {
                        stats.ForEach(cachedStats.Add);
                    }
                }
            }

            return cachedStats.ToList();
        }

        private string BuildCacheKey(string playlistId, DateTime startDate, DateTime endDateTime)
        {
            // The start date is kept to the day and the end date to the minute, so calls that
            // share a start day but differ in end time use separate entries. Changing the prefix
            // or either format leaves existing entries unread.
            return $"EditorialPlaylistStats-1.4:" + playlistId + ":" + startDate.ToString("yyyy-MM-dd") + ":" + endDateTime.ToString("yyyy-MM-dd-HH:mm");
        }
    }
}
