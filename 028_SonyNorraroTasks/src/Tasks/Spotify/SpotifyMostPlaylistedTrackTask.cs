/*
 * Builds Spotify "most playlisted track" top lists and stores them through the top-list manager.
 * Every playlist's tracks are read from MySQL, grouped by ISRC, and tagged with the time windows
 * their earliest-added date falls into. Filter combinations are the full product of time span,
 * buzz category, country and release type; missing ones are created first. For each combination
 * the tracks are narrowed step by step and ranked, and the top 250 are kept. Finally the lists are
 * saved, along with each ranked ISRC's total playlist reference count.
 */
using MySql.Data.MySqlClient;
using NLog;
using Polly;
using Sony.Norraro.Buzz;
using Sony.Norraro.Contracts.Entities;
using Sony.Norraro.Contracts.Entities.Buzz;
using Sony.Norraro.Core.TopLists;
using Sony.Norraro.Database;
using Sony.Norraro.Playlists.Spotify;
using Sony.Norraro.Utility.ConsoleUtility;
using Sony.Norraro.Utility.Extensions;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using static Sony.Norraro.Contracts.Entities.ISRC;

namespace Sony.Norraro.Tasks.Tasks.Spotify
{
    /// <summary>
    /// Scheduled task that runs the whole load, rank and store cycle each time ExecuteAsync is
    /// called; it keeps no state between runs apart from the injected managers.
    /// </summary>
    public class SpotifyMostPlaylistedTrackTask : IScheduledTask
    {
        private readonly BuzzAccountManager _buzzAccountManager;
        private readonly TopListManager _topListManager;
        private readonly SpotifyPlaylistManager _spotifyPlaylistManager;
        private readonly Logger _logger;

        public SpotifyMostPlaylistedTrackTask(BuzzAccountManager buzzAccountManager, TopListManager topListManager, SpotifyPlaylistManager spotifyPlaylistManager)
        {
            _buzzAccountManager = buzzAccountManager;
            _topListManager = topListManager;
            _spotifyPlaylistManager = spotifyPlaylistManager;
            _logger = LogManager.GetLogger("SpotifyMostPlaylistedTrackTask");
        }

        /// <summary>
        /// Rows in the data log is the number of distinct ISRC groups read, not the number of
        /// top-list entries written. Loading must finish before UpdateToplistAsync, because ranking
        /// works on the complete grouped set.
        /// </summary>
        public async Task<ScheduledTaskLog> ExecuteAsync(Guid scheduledTaskLogId)
        {
            var taskLog = new ScheduledTaskLog();
            var dataLog = new ScheduledTaskDataLog("SpotifyMostPlaylistedTrack", DateTimeOffset.UtcNow, scheduledTaskLogId);

            var pairs = await GetAllPlaylistedTracksAsync();
            _logger.Debug("Got all tracks from db. ");

            var totalIsrcs = pairs.Count;
            _logger.Debug($"Total number of ISRCs: {totalIsrcs}.");

            await UpdateToplistAsync(pairs);

            _logger.Debug($"Done storing all isrc totals");

            dataLog.Rows = totalIsrcs;
            dataLog.Finished = DateTimeOffset.UtcNow;
            taskLog.DataLogs.Add(dataLog);

            return taskLog;
        }

        /// <summary>
        /// Saves one list per filter combination, then writes totals only for ISRCs that made it
        /// into at least one list.
        /// </summary>
        private async Task UpdateToplistAsync(List<IsrcGroup> grouping)
        {
            var filterCombinations = await GetFilterCombinationsAsync();
            _logger.Debug($"Got all filter combinations. ");

            var toplists = BuildNewPlaylistTrackTopLists(filterCombinations, grouping);
            _logger.Debug($"Done building all toplist combinations");

            // Groups the flat entry bag by combination id so that each save looks up only its own
            // entries.
            var toplistDic = new ConcurrentDictionary<int, List<PlaylistTrackTopListEntry>>(toplists.GroupBy(t => t.CombinationId).ToDictionary(k => k.Key, v => v.ToList()));

            await filterCombinations.ForEachAsync(5, async (combination) =>
            {
                _logger.Debug($"Saving toplist for filter {combination.Id}");
                // A combination whose filters leave no track has no key here, so SetTopListAsync
                // receives null for it.
                var list = toplistDic.GetValueOrDefault(combination.Id);
                await _topListManager.SetTopListAsync(combination, list);
            });
            _logger.Debug($"Done storing all toplists");

            // Entry ISRCs are copied from the grouped keys, so an exact string match in the join
            // below finds each one again.
            var distinctIsrcs = toplists.Select(t => t.Isrc).Distinct();

            // The total is the unfiltered count of references across every playlist, regardless of
            // region, category or date. A reference is one distinct ISRC/EarliestAdded row of one
            // playlist, so a track in 4 playlists usually scores 4.
            var trackTotals = grouping.Join(distinctIsrcs, (pair) => pair.Isrc, (s) => s, (pair, valuePair) => new { pair.Isrc, pair.PlaylistReferences.Count })
                .ToDictionary(k => k.Isrc, v => v.Count);

            await _topListManager.SetTrackTotalPlaylistsAsync(trackTotals);
        }

        /// <summary>
        /// Narrows the data level by level so that each filtered set is computed once per group
        /// instead of once per combination: by country, then buzz category within it, then release
        /// type. At each level it drops ISRCs that have no references left.
        /// </summary>
        private ConcurrentBag<PlaylistTrackTopListEntry> BuildNewPlaylistTrackTopLists(List<PlaylistTrackFilterCombination> filterCombinations, List<IsrcGroup> grouping)
        {
            var toplists = new ConcurrentBag<PlaylistTrackTopListEntry>();
            foreach (var countryFilterGroup in filterCombinations.GroupBy(f => f.CountryCode))
            {
                _logger.Debug("Begin calculating toplist for region: " + countryFilterGroup.Key);

                // A null country key matches every reference, so the "all regions" group keeps the
                // full set.
                var countryFiltered = grouping
                    .Select(b => new IsrcGroup
                    {
                        Isrc = b.Isrc,
                        Frontline = b.Frontline,
                        PlaylistReferences = b.PlaylistReferences.Where(p => MatchesRegionFiltering(p, countryFilterGroup.Key)).ToList()
                    })
                    .Where(b => b.PlaylistReferences.Any())
                    .ToList();

                foreach (var buzzFilterGroup in countryFilterGroup.GroupBy(b => b.BuzzCategoryId))
                {
                    var buzzFiltered = countryFiltered
                        .Select(b => new IsrcGroup
                        {
                            Isrc = b.Isrc,
                            Frontline = b.Frontline,
                            PlaylistReferences = b.PlaylistReferences.Where(p => MatchesBuzzCategoryFiltering(p, buzzFilterGroup.Key)).ToList()
                        })
                        .Where(b => b.PlaylistReferences.Any())
                        .ToList();

                    foreach (var releaseTypeFilterGroup in buzzFilterGroup.GroupBy(f => f.TrackReleaseType))
                    {
                        // Frontline is fixed per ISRC, so this step keeps or drops all of a
                        // track's references together; it never thins them.
                        var combinationValidTracks = buzzFiltered
                            .Select(b => new IsrcGroup
                            {
                                Isrc = b.Isrc,
                                Frontline = b.Frontline,
                                PlaylistReferences = b.PlaylistReferences.Where(p => MatchesReleaseType(b.Frontline, releaseTypeFilterGroup.Key)).ToList()
                            })
                            .Where(b => b.PlaylistReferences.Any())
                            .ToList();

                        // Inside the release-type group, the combinations differ only by time
                        // span; each one is ranked by counting references carrying that span's
                        // flag.
                        foreach (var filter in releaseTypeFilterGroup)
                        {
                            _logger.Debug($"Calculating toplist for combination: " +
                                    $"startDate: {filter.TimeSpanType}, " +
                                    $"buzzCategory: {filter.BuzzCategoryId}, " +
                                    $"region: {filter.CountryCode}, " +
                                    $"trackReleaseType: {filter.TrackReleaseType}");

                            // Example: ISRC A has 3 references flagged LastWeek and ISRC B has 1,
                            // so A ranks above B. Tracks with zero matching references are dropped
                            // before the 250 cut.
                            combinationValidTracks
                                .Select(p => new PlaylistTrackTopListEntry
                                {
                                    Isrc = p.Isrc,
                                    CombinationId = filter.Id,
                                    CountInFilter = p.PlaylistReferences.Count(pi => MatchesDateFiltering(pi, filter.TimeSpanType))
                                })
                                .Where(c => c.CountInFilter > 0)
                                .OrderByDescending(p => p.CountInFilter)
                                .Take(250)
                                .ToList()
                                .ForEach(t => { toplists.Add(t); });
                        }
                    }
                }
            }

            return toplists;
        }

        /// <summary>
        /// Starts from All and ORs in every window whose cutoff the reference's earliest-added date
        /// reaches. Example: today is the 10th and the track was added on the 8th; the three-day
        /// cutoff is the 7th, so LastThreeDays, LastWeek, LastMonth and LastThreeMonths are all
        /// added. A null EarliestAdded leaves only All.
        /// </summary>
        private TopListType CalculateEarliestAdded(PlaylistedTrack playlistedTrack, Dictionary<TopListType, DateTime?> dates)
        {
            TopListType types = TopListType.All;
            foreach (var date in dates)
            {
                // For the All entry the cutoff is null, and the lifted comparison with null is
                // false, so that key is never added here; it is already present from the start
                // value.
                if (playlistedTrack.EarliestAdded != null && playlistedTrack.EarliestAdded.Value.Date >= date.Value)
                {
                    types |= date.Key;
                }
            }
            return types;
        }

        /// <summary>
        /// Cutoffs are based on DateTime.Today, which is the local date, and are compared against
        /// the date part of EarliestAdded.
        /// </summary>
        private Dictionary<TopListType, DateTime?> CalculateToplistEarliestAddedDates()
        {
            return new Dictionary<TopListType, DateTime?>
            {
                { TopListType.All, null },
                { TopListType.LastThreeDays, DateTime.Today.AddDays(-3) },
                { TopListType.LastWeek, DateTime.Today.AddDays(-7) },
                { TopListType.LastMonth, DateTime.Today.AddMonths(-1) },
                { TopListType.LastThreeMonths, DateTime.Today.AddMonths(-3) }
            };
        }

        #region Data filtering & loading

        /// <summary>
        /// Returns the full product: 5 time spans × (categories + 1) × (distinct countries + 1) × 3
        /// release types. Example: 2 categories and 3 countries give 5 × 3 × 4 × 3 = 180
        /// combinations.
        /// </summary>
        private async Task<List<PlaylistTrackFilterCombination>> GetFilterCombinationsAsync()
        {
            List<TopListType> toplistTypes = new List<TopListType>() { TopListType.All, TopListType.LastThreeDays, TopListType.LastWeek, TopListType.LastMonth, TopListType.LastThreeMonths };
            var buzzCategories = _buzzAccountManager.GetBuzzCategories();
            // The leading null stands for "any category" and is matched by
            // MatchesBuzzCategoryFiltering.
            List<int?> buzzCategoryIds = new List<int?>() { null };
            buzzCategoryIds.AddRange(buzzCategories.Select(p => (int?)p.ID));

            var regions = await _buzzAccountManager.GetBuzzUsersAsync();
            List<string> regionCodes = new List<string>() { null };
            // Country codes are deduplicated ignoring case. MatchesRegionFiltering later compares
            // them exactly against each playlist's code.
            regionCodes.AddRange(regions.Select(p => p.CountryCode).FilterNull().Distinct(StringComparer.InvariantCultureIgnoreCase));

            List<TrackReleaseType> releaseTypes = new List<TrackReleaseType>() { TrackReleaseType.All, TrackReleaseType.Frontline, TrackReleaseType.NonFrontline };

            var filters = _topListManager.GetFilteringCombinations();
            var filtersUsed = new List<PlaylistTrackFilterCombination>();

            foreach (var toplistType in toplistTypes)
            {
                foreach (var buzzCategoryId in buzzCategoryIds)
                {
                    foreach (var region in regionCodes)
                    {
                        foreach (var trackReleaseType in releaseTypes)
                        {
                            // SingleOrDefault throws if more than one stored combination has the
                            // same four values. An unmatched tuple is persisted, and the returned
                            // instance is used so that it carries the id the entries point at.
                            var find = filters.SingleOrDefault(p => 
                                        p.TimeSpanType == toplistType &&
                                        p.BuzzCategoryId == buzzCategoryId &&
                                        p.CountryCode == region &&
                                        p.TrackReleaseType == trackReleaseType);

                            if (find == null)
                            {
                                find = _topListManager.AddFilteringCombination(new PlaylistTrackFilterCombination
                                {
                                    TimeSpanType = toplistType,
                                    BuzzCategoryId = buzzCategoryId,
                                    CountryCode = region,
                                    TrackReleaseType = trackReleaseType
                                });
                            }

                            filtersUsed.Add(find);
                        }
                    }
                }
            }

            return filtersUsed;
        }

        /// <summary>
        /// Reads each playlist's rows and collects them in a concurrent bag, because the
        /// per-playlist loads run through ForEachAsync with a progress bar.
        /// </summary>
        private async Task<List<IsrcGroup>> GetAllPlaylistedTracksAsync()
        {
            var allPlaylistedTracks = new ConcurrentBag<PlaylistedTrack>();

            _logger.Debug("Begin GetAllPlaylistedTracksAsync");

            var playlists = _spotifyPlaylistManager.GetAllPlaylists();

            _logger.Debug($"Found {playlists.Count} playlists");

            using (var progress = new ConsoleProgressBarCount(playlists.Count))
            {
                await playlists.ForEachAsync(10,
                    async playlist => await FaultHandlingPolicy.MySqlRetryPolicyAsync.ExecuteAsync(async () => 
                    (await GetPlaylistedTracksAsync(playlist)).ForEach(allPlaylistedTracks.Add)), progress);
            }

            _logger.Debug($"Done reading track data from {playlists.Count} playlists");

            var dates = CalculateToplistEarliestAddedDates();
            // Grouping ignores case, so ISRCs differing only in letter case share one group, keyed
            // by the first spelling seen.
            var grouped = allPlaylistedTracks.GroupBy(p => p.Isrc, (isrc, tracks) =>
            {
                var references = tracks.Select(t => new FilterPlaylistReferences
                {
                    CountryCode = t.CountryCode,
                    BuzzCategoryId = t.BuzzCategoryId,
                    TopListTypes = CalculateEarliestAdded(t, dates),
                    EarliestAdded = t.EarliestAdded
                })
                .ToList();

                return new IsrcGroup
                {
                    Isrc = isrc,
                    Frontline = ISRC.Parse(isrc)?.IsFrontline ?? false,
                    PlaylistReferences = references
                };
            }, StringComparer.InvariantCultureIgnoreCase)
                .ToList();

            return grouped;
        }

        /// <summary>
        /// Opens its own read-only connection per call, so concurrent playlist loads do not share
        /// one.
        /// </summary>
        private async Task<List<PlaylistedTrack>> GetPlaylistedTracksAsync(SpotifyPlaylist playlist)
        {
            var playlistedTracks = new List<PlaylistedTrack>();

            using (MySqlConnection conn = await DatabaseHandler.GetOpenReadOnlyConnectionAsync())
            {
                // DISTINCT runs over ISRC and EarliestAdded together, so one playlist can yield
                // the same ISRC more than once if it has different dates. Excluding NULL ISRCs
                // means GetString(0) never reads a NULL.
                const string query = @"SELECT DISTINCT t.ISRC, pt.EarliestAdded FROM tblSpotifyPlaylistTrackList2 AS pt 
                 INNER JOIN tblSpotifyTrack2 AS t ON pt.TrackId = t.TrackId 
                 WHERE pt.PlaylistId = @playlistId AND t.ISRC IS NOT NULL";

                MySqlCommand command = new MySqlCommand(query, conn);
                command.Parameters.AddWithValue("@playlistId", playlist.PlaylistId);

                var reader = await command.ExecuteReaderAsync();

                while (await reader.ReadAsync())
                {
                    var pair = new PlaylistedTrack()
                    {
                        Isrc = reader.GetString(0),
                        EarliestAdded = reader.IsDBNull(1) ? (DateTime?)null : reader.GetDateTime(1),
                        BuzzCategoryId = playlist.BuzzCategoryId,
                        CountryCode = playlist.CountryCode
                    };

                    playlistedTracks.Add(pair);
                }
            }

            return playlistedTracks;
        }

        /// <summary>
        /// All accepts every track, and Frontline accepts only frontline ones. Any other value
        /// accepts only non-frontline tracks when it is NonFrontline, and nothing otherwise.
        /// </summary>
        private static bool MatchesReleaseType(bool isFrontline, TrackReleaseType trackReleaseType)
        {
            if (trackReleaseType == TrackReleaseType.All)
            {
                return true;
            }
            else if (trackReleaseType == TrackReleaseType.Frontline)
            {
                return isFrontline;
            }
            else
            {
                return trackReleaseType == TrackReleaseType.NonFrontline && isFrontline == false;
            }
        }

        /// <summary>
        /// One row as read from one playlist, before grouping by ISRC.
        /// </summary>
        private class PlaylistedTrack
        {
            public string Isrc { get; set; }

            public DateTime? EarliestAdded { get; set; }

            public int? BuzzCategoryId { get; set; }

            public string CountryCode { get; set; }
        }

        /// <summary>
        /// A null region means "all regions". Otherwise the codes must match exactly, including
        /// letter case.
        /// </summary>
        private static bool MatchesRegionFiltering(FilterPlaylistReferences pi, string region)
        {
            if (region == null)
            {
                return true;
            }
            else
            {
                return region == pi.CountryCode;
            }
        }

        /// <summary>
        /// A null id means "all categories". Otherwise the reference's nullable id must equal it,
        /// so references with no category match only the null filter.
        /// </summary>
        private static bool MatchesBuzzCategoryFiltering(FilterPlaylistReferences pi, int? buzzCategoryId)
        {
            if (buzzCategoryId == null)
            {
                return true;
            }
            else
            {
                return pi.BuzzCategoryId == buzzCategoryId;
            }
        }

        /// <summary>
        /// HasFlag is true when every bit of the requested type is set in the reference's flags, as
        /// built by CalculateEarliestAdded.
        /// </summary>
        private static bool MatchesDateFiltering(FilterPlaylistReferences pi, TopListType topListType)
        {
            return pi.TopListTypes.HasFlag(topListType);
        }

        /// <summary>
        /// One playlist occurrence of an ISRC, carrying the country, category and time-window flags
        /// that the filters test.
        /// </summary>
        private class FilterPlaylistReferences
        {
            public TopListType TopListTypes { get; set; }

            public DateTime? EarliestAdded { get; set; }

            public int? BuzzCategoryId { get; set; }

            public string CountryCode { get; set; }
        }

        /// <summary>
        /// All references of one ISRC, plus its frontline status. Filtering steps build new
        /// instances rather than changing the shared grouping.
        /// </summary>
        private class IsrcGroup
        {
            public string Isrc { get; set; }

            public bool Frontline { get; set; }

            public List<FilterPlaylistReferences> PlaylistReferences { get; set; }
        }

        #endregion
    }
}
