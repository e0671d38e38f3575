/*
 * Refreshes stored Apple Music playlists. It first imports metadata for playlists not yet updated,
 * then makes sure each curator referenced by a playlist has a Buzz account, then fetches full
 * tracklists from the Apple Music API in batches of 25 ids. For each playlist and storefront it
 * saves storefront data, saves the current tracklist when it differs, and adds one historic
 * snapshot per day. Playlists from GetPlaylistsAsync(11) are fetched in every storefront of
 * _majorStorefronts, taking metadata only from a master storefront derived from the curator's Buzz
 * account country; the other playlists are fetched once, in that storefront.
 * _historicTracklistLookup must be filled before any tracklist update, and a batch that throws is
 * logged and skipped.
 */
using DocumentFormat.OpenXml.Spreadsheet;
using MoreLinq;
using Sony.Norraro.AppleMusic;
using Sony.Norraro.AppleMusic.Curators;
using Sony.Norraro.AppleMusic.Data;
using Sony.Norraro.AppleMusic.Data.Internal;
using Sony.Norraro.AppleMusic.Models;
using Sony.Norraro.AppleMusic.Playlists;
using Sony.Norraro.Buzz;
using Sony.Norraro.Contracts.Entities.Buzz;
using Sony.Norraro.Utility.ConsoleUtility;
using Sony.Norraro.Utility.Extensions;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Sony.Norraro.Tasks.Tasks.AppleMusic
{
    public class UpdateAppleMusicPlaylistsTask : IScheduledTask
    {
        private readonly AppleMusicApi _appleMusicApi;
        private readonly AppleMusicPlaylistManager _appleMusicPlaylistManager;
        private readonly AppleMusicCuratorManager _appleMusicCuratorManager;
        private readonly BuzzAccountManager _buzzAccountManager;
        private readonly NLog.Logger _logger;
        /// <summary>
        /// Running count of playlist-storefront fetches for the progress bar; batches run five at a
        /// time, so it is only changed through SetProcessed's Interlocked.Add.
        /// </summary>
        private int _appleCuratedPlaylistsProcess;
        /// <summary>
        /// Number of playlist ids sent in one API request; the import and both update passes batch
        /// by it.
        /// </summary>
        private const int _ApiMaxPlaylistBatch = 25;

        /// <summary>
        /// Holds (lowercased storefront, playlist id) pairs that already had a historic tracklist
        /// for today when the run began. It is filled once in ExecuteAsync and is not added to
        /// afterwards, so HasStoredHistoricPlaylists reflects only the state at the start of the
        /// run.
        /// </summary>
        private HashSet<Tuple<string, string>> _historicTracklistLookup;
        /// <summary>
        /// Every playlist from GetPlaylistsAsync(11) is fetched once per code here, so the number
        /// of API calls for that pass grows with this list.
        /// </summary>
        private readonly List<string> _majorStorefronts = new List<string> { "us", "gb", "cn", "au", "ca", "ru", "de", "fr", "mx", "br", "in", "za", "kr", "it", "tw", "tr", "ch", "es", "th", "hk", "ae", "nz", "dk", "id", "il", "nl", "se", "no" };

        public UpdateAppleMusicPlaylistsTask(
            AppleMusicApi appleMusicApi,
            AppleMusicPlaylistManager appleMusicPlaylistManager,
            AppleMusicCuratorManager appleMusicCuratorManager,
            BuzzAccountManager buzzAccountManager)
        {
            _appleMusicApi = appleMusicApi;
            _appleMusicPlaylistManager = appleMusicPlaylistManager;
            _appleMusicCuratorManager = appleMusicCuratorManager;
            _buzzAccountManager = buzzAccountManager;
            _logger = NLog.LogManager.GetLogger("UpdateAppleMusicPlaylists");
        }

        /// <summary>
        /// The order of steps matters: import fills CuratorId for new playlists before Buzz
        /// accounts are derived from it, and the historic lookup must exist before any
        /// UpdatePlaylistWithTracklistAsync call reads it. If account creation throws, the
        /// dictionary stays empty and every playlist falls back to the "us" storefront.
        /// </summary>
        public async Task<ScheduledTaskLog> ExecuteAsync(Guid scheduledTaskLogId)
        {
            // The time of day is dropped, so a run at 23:30 UTC and one at 00:10 UTC fall on
            // different dates; the same value keys both the lookup and the stored snapshots.
            var currentUtcDate = DateTime.UtcNow.Date;

            await ImportNewPlaylistsAsync();

            _logger.Debug($"Begin update");
            var allPlaylists = (await _appleMusicPlaylistManager.GetPlaylistsAsync()).Items.ToList();
            _logger.Debug($"{allPlaylists.Count} playlists in total.");

            // Creating lookup hash
            var allExtHistoricTracklistsToday = _appleMusicPlaylistManager.GetHistoricTrackListsForDateAsync(currentUtcDate);
            // Storefronts are lowercased on both sides, so a stored "US" matches a lookup for
            // "us".
            _historicTracklistLookup = Enumerable.ToHashSet(allExtHistoricTracklistsToday.Select(p => new Tuple<string, string>(p.Storefront.ToLowerInvariant(), p.PlaylistId)));
            _logger.Debug($"{allExtHistoricTracklistsToday.Count} existing historic tracklists for current date.");

            var appleMusicBuzzAccountsById = new Dictionary<string, BuzzUser>();

            try
            {
                appleMusicBuzzAccountsById = await GetAndCreateAppleBuzzAccountsAsync(allPlaylists);
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error in adding/getting buzz users.");
            }

            var sonyPlaylists = (await _appleMusicPlaylistManager.GetPlaylistsAsync(1)).Items;
            _logger.Debug($"Updating {sonyPlaylists.Count} Sony playlists.");
            await UpdateNonApplePlaylistsAsync(sonyPlaylists, currentUtcDate, appleMusicBuzzAccountsById);

            var applePlaylists = (await _appleMusicPlaylistManager.GetPlaylistsAsync(11)).Items;
            _logger.Debug($"Updating {applePlaylists.Count} Apple curated playlists.");
            // Each playlist id maps to the one storefront whose response may overwrite its
            // metadata; ToDictionary throws if an id appears twice.
            var playlistMasterStorefront = applePlaylists.ToDictionary(k => k.Id, v => GetStorefront(v, appleMusicBuzzAccountsById));

            await UpdateApplePlaylistsAsync(applePlaylists, _majorStorefronts, playlistMasterStorefront, currentUtcDate);

            // A last pass over playlists the manager reports for today's date, updated the same
            // way as the earlier GetPlaylistsAsync(1) set.
            var otherPlaylists = await _appleMusicPlaylistManager.GetNonAppleCuratedPlaylistWithoutTracklistAsync(currentUtcDate);
            _logger.Debug($"Loaded {otherPlaylists.Count} non-apple curated playlists that haven't been updated.");
            await UpdateNonApplePlaylistsAsync(otherPlaylists, currentUtcDate, appleMusicBuzzAccountsById);

            _logger.Debug("Done updating playlists");
            _logger.Debug("So over this.");
            return null;
        }

        /// <summary>
        /// Playlists are sent in batches of 25 with up to five batches at once, all in the "us"
        /// storefront; for example 60 playlists become batches of 25, 25 and 10. A failing batch is
        /// logged while the remaining batches still run.
        /// </summary>
        private async Task ImportNewPlaylistsAsync()
        {
            var notUpdatedPlaylists = await _appleMusicPlaylistManager.GetNotUpdatedPlaylistsAsync();
            _logger.Debug($"Doing first import of {notUpdatedPlaylists.Count} playlists.");
            await notUpdatedPlaylists.Batch(_ApiMaxPlaylistBatch).ForEachAsync(5, async playlistBatch =>
            {
                try
                {
                    await UpdatePlaylistsInfoAsync("us", playlistBatch.ToList());
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, "Error while importing playlists");
                }
            });
        }

        /// <summary>
        /// Buzz users for music service 6 are keyed by Username, which holds the curator id as a
        /// string. Any curator found on a playlist without such a user gets a new one, created two
        /// at a time with country "us", so later storefront choices for those curators resolve to
        /// "us".
        /// </summary>
        private async Task<Dictionary<string, BuzzUser>> GetAndCreateAppleBuzzAccountsAsync(List<AppleMusicPlaylist> allPlaylists)
        {
            var appleBuzzAccounts = await _buzzAccountManager.GetBuzzUsersAsync(null, 6);
            // A ConcurrentDictionary is used because the creation workers below add to it in
            // parallel; ToDictionary throws if two existing users share a username.
            var appleBuzzAccountsById = new ConcurrentDictionary<string, BuzzUser>(appleBuzzAccounts.ToDictionary(a => a.Username, a => a));

            // DistinctBy keeps the first playlist seen for each curator id, so its CuratorType
            // decides the new account's category.
            var missingApplCurators = allPlaylists
                .Where(p => p.CuratorId.HasValue)
                .DistinctBy(p => p.CuratorId.Value)
                .Select(p => new CuratorIdWithType { CuratorId = p.CuratorId.Value, CuratorType = p.CuratorType })
                .ToList()
                .Where(c => !appleBuzzAccountsById.ContainsKey(c.CuratorId.ToString())).ToList();

            _logger.Debug($"Adding {missingApplCurators.Count()} Apple Music buzz accounts.");

            await missingApplCurators.ForEachAsync(2, async (missingCurator) =>
            {
                var curatorBuzzUser = await _buzzAccountManager.AddBuzzUserAsync(new BuzzUser
                {
                    MusicServiceId = 6,
                    Username = missingCurator.CuratorId.ToString(),
                    ImportPlaylists = false,
                    CountryCode = "us",
                    BuzzCategoryId = GetBuzzCategoryId(missingCurator)
                });

                // TryAdd leaves an existing entry in place if the username is already present.
                appleBuzzAccountsById.TryAdd(curatorBuzzUser.Username, curatorBuzzUser);
            });

            _logger.Debug($"Loaded {appleBuzzAccountsById.Count} Buzz accounts ({appleBuzzAccountsById.Count(a => a.Value.BuzzCategoryId == 11)} apple curators " +
                          $"and {appleBuzzAccountsById.Count(a => a.Value.BuzzCategoryId == 9)} artists).");

            // Return a dictionary indexed by the username, which corresponds to the Apple Curators
            return appleBuzzAccountsById.ToDictionary(k => k.Key, v => v.Value);
        }

        /// <summary>
        /// Case-insensitive mapping of the curator type: AppleCurator gives 11 and Artists gives 9,
        /// the same values counted in the log above; an empty or any other type gives null.
        /// </summary>
        private int? GetBuzzCategoryId(CuratorIdWithType missingCurator)
        {
            if (string.IsNullOrWhiteSpace(missingCurator.CuratorType))
                return null;

            if (missingCurator.CuratorType.Equals(AppleMusicCuratorType.AppleCurator, StringComparison.InvariantCultureIgnoreCase))
                return 11;

            if (missingCurator.CuratorType.Equals(AppleMusicCuratorType.Artists, StringComparison.InvariantCultureIgnoreCase))
                return 9;

            return null;
        }

        /// <summary>
        /// Each batch of up to 25 playlists requests every storefront in turn, and five batches run
        /// at once. With 100 playlists and 28 storefronts the total is 2800, and each storefront
        /// call adds 25, about 0.9 percent. An exception ends the remaining storefronts of that
        /// batch only.
        /// </summary>
        private async Task UpdateApplePlaylistsAsync(List<AppleMusicPlaylist> applePlaylists, List<string> storefrontIds, Dictionary<string, string> playlistMasterStorefront, DateTime currentUtcDate)
        {
            _logger.Debug($"Getting tracklists for {storefrontIds.Count} storefronts.");
            using (var progress = new ConsoleProgressBar())
            {
                var totalTracklistsToGet = Convert.ToDouble(applePlaylists.Count) * storefrontIds.Count;

                await applePlaylists.Batch(_ApiMaxPlaylistBatch).ForEachAsync(5, async (playlistBatch) =>
                {
                    try
                    {
                        var playlists = playlistBatch.ToList();
                        var playlistsDic = playlists.ToDictionary(k => k.Id, v => v);
                        foreach (var storeFront in storefrontIds)
                        {
                            var apiPlaylistResult = await _appleMusicApi.GetPlaylistsWithFullTracklistsAsync(storeFront, playlists.Select(p => p.Id));

                            foreach (var apiPlaylist in apiPlaylistResult)
                            {
                                // Results whose id was not in this batch are ignored.
                                var playlist = playlistsDic.GetValueOrDefault(apiPlaylist.id);
                                if (playlist != null)
                                {
                                    // Only the playlist's master storefront refreshes its metadata
                                    // and curator; if that storefront is not in the list, no call
                                    // here refreshes them.
                                    var isMasterStorefront = playlistMasterStorefront.GetValueOrDefault(playlist.Id) == storeFront;

                                    await UpdatePlaylistWithTracklistAsync(storeFront, playlist, apiPlaylist, isMasterStorefront, currentUtcDate);
                                }
                            }

                            SetProcessed(ref _appleCuratedPlaylistsProcess, totalTracklistsToGet, playlists.Count, progress);
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.Error(ex, "Error in update on apple-curated playlists.");
                    }
                });
            }
        }

        /// <summary>
        /// Playlists are grouped by the same curator-country rule as GetStorefront, so each API
        /// request uses one storefront. Groups run one after another and batches within a group two
        /// at a time, and every playlist is treated as being in its master storefront.
        /// </summary>
        private async Task UpdateNonApplePlaylistsAsync(List<AppleMusicPlaylist> playlists, DateTime currentUtcDate, Dictionary<string, BuzzUser> appleBuzzAccounts)
        {
            _logger.Debug($"Updating {playlists.Count} non-Apple curated playlists.");

            using (var progress = new ConsoleProgressBar())
            {
                var playlistsToProcess = Convert.ToDouble(playlists.Count);
                var processedPlaylists = 0;

                var playlistStorefonts = playlists
                    .GroupBy(p =>
                    {
                        if (p.CuratorId.HasValue)
                        {
                            if (!appleBuzzAccounts.ContainsKey(p.CuratorId.Value.ToString()))
                                return "us"; // in case we don't have curator (albums)
                            else
                                return appleBuzzAccounts[p.CuratorId.Value.ToString()].CountryCode;
                        }

                        // Playlist doesn't have a curator (Album?)
                        return "us";
                    });

                foreach (var playlistStorefront in playlistStorefonts)
                {
                    await playlistStorefront.Batch(_ApiMaxPlaylistBatch).ForEachAsync(2, async (playlistBatch) =>
                    {
                        try
                        {
                            var appleMusicPlaylists = playlistBatch.ToList();
                            var appleMusicPlaylistDic = appleMusicPlaylists.ToDictionary(k => k.Id, v => v);
                            var apiPlaylistResult = await _appleMusicApi.GetPlaylistsWithFullTracklistsAsync(playlistStorefront.Key, appleMusicPlaylists.Select(p => p.Id));
                            foreach (var playlist in apiPlaylistResult)
                            {
                                var appleMusicPlaylist = appleMusicPlaylistDic.GetValueOrDefault(playlist.id);

                                const bool isMasterStorefront = true;
                                await UpdatePlaylistWithTracklistAsync(playlistStorefront.Key, appleMusicPlaylist, playlist, isMasterStorefront, currentUtcDate);
                            }

                            SetProcessed(ref processedPlaylists, playlistsToProcess, appleMusicPlaylists.ToList().Count, progress);
                        }
                        catch (Exception ex)
                        {
                            _logger.Error(ex, "Error in update on non apple-curated playlists.");
                        }
                    });
                }
            }
        }

        /// <summary>
        /// Interlocked.Add keeps concurrent increments from being lost; the ratio is read
        /// afterwards, so it may already include other workers' additions. For example 50 of 200
        /// reports 0.25.
        /// </summary>
        private static void SetProcessed(ref int processed, double total, int add, ConsoleProgressBar progress)
        {
            Interlocked.Add(ref processed, add);
            var progressPercent = Convert.ToDouble(processed) / total;
            progress.Report(progressPercent);
        }

        /// <summary>
        /// One API call covers the whole list; each playlist is then matched to its response by id
        /// and updated two at a time, and playlists missing from the response are left as they are.
        /// </summary>
        private async Task UpdatePlaylistsInfoAsync(string storeFront, List<AppleMusicPlaylist> playlists)
        {
            var playlistResult = await _appleMusicApi.GetPlaylistsWithFullTracklistsAsync(storeFront, playlists.Select(p => p.Id));
            var appleApiLists = playlistResult;

            await playlists.ForEachAsync(2, async playlist =>
            {
                var updatedInfo = appleApiLists.FirstOrDefault(p => p.id == playlist.Id);
                if (updatedInfo is null)
                    return;

                await UpdatePlaylistAsync(playlist, updatedInfo);
            });
        }

        /// <summary>
        /// Fields are overwritten from the response; with no curator relation CuratorId becomes
        /// null. The playlist is saved before the curator is added or updated.
        /// </summary>
        private async Task UpdatePlaylistAsync(AppleMusicPlaylist playlist, PlaylistData apiList)
        {
            playlist.Name = apiList.attributes.name;
            playlist.Artwork = apiList.attributes.artwork?.url;
            playlist.PlaylistType = apiList.attributes.playlistType;
            playlist.CuratorId = apiList.relationships?.curator?.data?.FirstOrDefault()?.id;

            await _appleMusicPlaylistManager.UpdatePlaylistAsync(playlist);
            await AddOrUpdateCuratorAsync(apiList);
        }

        private async Task UpdatePlaylistWithTracklistAsync(string storeFront, AppleMusicPlaylist playlist, PlaylistData apiPlaylist, bool isMasterStorefront, DateTime currentUtcDate)
        {
            // The stored tracklist is read before anything is written, so BuildTracklist and
            // IsTracklistChanged compare against the state from before this update.
            var previousTracklist = await _appleMusicPlaylistManager.GetPlaylistCurrentTracklistAsync(apiPlaylist.id, storeFront);

            if (isMasterStorefront)
                await UpdatePlaylistAsync(playlist, apiPlaylist);

            var tracklist = BuildTracklist(apiPlaylist, previousTracklist);

            // Storefront-specific data is saved on every call, whether or not the tracklist
            // changed.
            await _appleMusicPlaylistManager.SetStorefrontSpecificDataAsync(storeFront, apiPlaylist);

            if (IsTracklistChanged(tracklist, previousTracklist))
            {
                _logger.Debug($"Update tracklist for " + playlist.Id);
                await _appleMusicPlaylistManager.SetPlaylistCurrentTracklistAsync(playlist, tracklist, storeFront);
            }
            else
            {
                _logger.Debug($"Tracklist has not changed for " + playlist.Id);
            }

            // At most one historic snapshot per playlist, storefront and day is added, judged by
            // the lookup built at the start of the run.
            if (!HasStoredHistoricPlaylists(storeFront, playlist.Id))
            {
                await _appleMusicPlaylistManager.AddPlaylistHistoricTracklistAsync(playlist, tracklist, storeFront, currentUtcDate);
            }
        }

        /// <summary>
        /// Compares position by position: equal length, and at each index the same song id with the
        /// same Added time. Moving songs A,B to B,A counts as a change because the ids at index 0
        /// differ.
        /// </summary>
        private bool IsTracklistChanged(List<AppleMusicPlaylistTrack> tracklist, List<AppleMusicPlaylistSong> previousTracklist)
        {
            if (tracklist.Count != previousTracklist.Count)
                return true;

            for (var i = 0; i < tracklist.Count; i++)
            {
                var previousTrack = previousTracklist[i];
                var currentTrack = tracklist[i];

                if (previousTrack.Id == currentTrack.SongId && previousTrack.Added == currentTrack.Added)
                    continue;

                return true;
            }

            return false;
        }

        private bool HasStoredHistoricPlaylists(string storeFront, string playlistId)
        {
            return _historicTracklistLookup.Contains(new Tuple<string, string>(storeFront.ToLowerInvariant(), playlistId));
        }

        /// <summary>
        /// Returns null when the response carries no track data. Otherwise it builds one entry per
        /// track, matching the earlier tracklist by song id.
        /// </summary>
        private List<AppleMusicPlaylistTrack> BuildTracklist(PlaylistData apiList, List<AppleMusicPlaylistSong> previousTracklist)
        {
            if (apiList?.relationships?.tracks?.data is null)
                return null;

            return apiList.relationships.tracks.data.ItemIndex().Select(tl =>
            {
                var currentTrack = tl.Item;
                var position = tl.Index;
                var prevTrack = previousTracklist.FirstOrDefault(pt => pt.Id == currentTrack.id);

                // A song already present keeps its first Added time, so a song added days ago is
                // not treated as new.
                var added = prevTrack?.Added /* Keep as old date */ ?? DateTime.UtcNow;
                int? prevPosition = null;
                DateTime? latestPositionChange = prevTrack?.LatestPositionChange;

                // A moved song records its old position and the current time; for example a song
                // at 3 now at 1 gets PreviousPosition 3. An unmoved song carries both values
                // forward, and a new song has no previous position and a change time of now.
                if (prevTrack != null && prevTrack.Position != position)
                {
                    prevPosition = prevTrack.Position;
                    latestPositionChange = DateTime.UtcNow;
                }
                else if (prevTrack != null && prevTrack.Position == position)
                {
                    prevPosition = prevTrack.PreviousPosition;
                    latestPositionChange = prevTrack.LatestPositionChange;
                }
                else if (prevTrack is null)
                    latestPositionChange = DateTime.UtcNow;

                return new AppleMusicPlaylistTrack
                {
                    Position = position,
                    SongId = currentTrack.id,
                    PreviousPosition = prevPosition,
                    Added = added,
                    LatestPositionChange = latestPositionChange
                };
            }).ToList();
        }

        /// <summary>
        /// Nothing is saved when the playlist has no curator entry or the entry's id is null; the
        /// name comes from the playlist's curatorName attribute.
        /// </summary>
        private async Task AddOrUpdateCuratorAsync(PlaylistData apiPlaylist)
        {
            var curator = apiPlaylist?.relationships?.curator?.data?.FirstOrDefault();
            if (curator == null)
                return;

            var curatorId = apiPlaylist.relationships.curator.data.First().id;
            if (!curatorId.HasValue)
                return;

            var apiCurator = new AppleMusicCurator
            {
                Id = curatorId.Value,
                Name = apiPlaylist.attributes.curatorName,
                CuratorType = curator.type,
                CuratorLink = curator.href
            };

            await _appleMusicCuratorManager.AddOrUpdateCuratorAsync(apiCurator);
        }

        /// <summary>
        /// Gives the country code of the curator's Buzz account, or "us" when there is no curator
        /// or no account for it; the grouping in UpdateNonApplePlaylistsAsync follows the same
        /// rule.
        /// </summary>
        private static string GetStorefront(AppleMusicPlaylist playlist, Dictionary<string, BuzzUser> appleMusicBuzzAccountsById)
        {
            if (playlist.CuratorId.HasValue)
            {
                if (!appleMusicBuzzAccountsById.ContainsKey(playlist.CuratorId.Value.ToString()))
                    return "us"; // in case we don't have curator (albums)
                else
                    return appleMusicBuzzAccountsById[playlist.CuratorId.Value.ToString()].CountryCode;
            }

            // Playlist doesn't have a curator (Album?)
            return "us";
        }

        /// <summary>
        /// Pairs a curator id with the curator type of the first playlist seen for it, used to
        /// create missing Buzz accounts.
        /// </summary>
        private class CuratorIdWithType
        {
            public long CuratorId { get; set; }
            public string CuratorType { get; set; }
        }
    }
}
