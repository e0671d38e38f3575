/*
 * Refreshes stored Spotify playlist data in one scheduled pass. UpdatePlaylistsAsync loads every
 * lookup table once into a SpotifyPlaylistInputData. GetAndUpdateSpotifyPlaylistDataAsync then
 * passes each selected playlist to a local worker that fetches it from the Web API, updates its
 * linked editorial playlists, saves the playlist row, tracks and optional tracklist history, and
 * collects per-track popularity into a shared TopListData. Once every playlist is done, the
 * popularity map is bulk-loaded into MySQL through a temporary file, the Buzz caches are cleared a
 * second time, and the day's summary log is mailed. Workers can run for several playlists at once,
 * so the state they share sits in concurrent collections, Interlocked counters and the
 * per-instance _updateRunData.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Mail;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using CacheCow.Client;
using ConcurrentCollections;
using MoreLinq;
using MySql.Data.MySqlClient;
using NLog;
using Sony.Norraro.Buzz;
using Sony.Norraro.Contracts.Abstractions;
using Sony.Norraro.Contracts.Definitions;
using Sony.Norraro.Contracts.Entities;
using Sony.Norraro.Contracts.Entities.Buzz;
using Sony.Norraro.Core.Buzz;
using Sony.Norraro.Core.EditorialPlaylists;
using Sony.Norraro.Core.SpotifyUserCountries;
using Sony.Norraro.Core.TrackPopularity;
using Sony.Norraro.Database;
using Sony.Norraro.ErrorLogging;
using Sony.Norraro.PlaylistContainer;
using Sony.Norraro.Playlists;
using Sony.Norraro.Playlists.Models;
using Sony.Norraro.Playlists.Spotify;
using Sony.Norraro.Playlists.Spotify.Model;
using Sony.Norraro.Playlists.Spotify.Model.History;
using Sony.Norraro.SpotifyImages;
using Sony.Norraro.SpotifyWebAPI;
using Sony.Norraro.SpotifyWebAPI.Model;
using Sony.Norraro.Tasks.Helpers;
using Sony.Norraro.Utility.Extensions;
using MusicServicePlaylistReference = Sony.Norraro.Contracts.Entities.MusicServicePlaylistReference;
using PlaylistUpdateReference = Sony.Norraro.Playlists.Spotify.SpotifyPlaylistManager.PlaylistUpdateReference;

namespace Sony.Norraro.Tasks.Tasks
{
    public class UpdatePlaylistInfoTask : IScheduledTask
    {
        private readonly SpotifyWebApi _spotifyWebApi;
        private readonly EditorialPlaylistManager _editorialPlaylistManager;
        private readonly SpotifyPlaylistManager _spotifyPlaylistManager;
        private readonly SpotifyUserCountryManager _spotifyUserCountryManager;
        private readonly BuzzAccountManager _buzzAccountManager;
        private readonly IServiceAccountManager _serviceAccountManager;
        private readonly SpotifyTrackPopularityManager _spotifyTrackPopularityManager;
        private readonly SpotifyImageDownloader _spotifyImageHandler;
        private readonly BuzzManager _buzzManager;
        private readonly SpotifyPlaylistHistoricTrackListManager _historicTrackListManager;
        private readonly SpotifyTrackManager _spotifyTrackManager;
        private readonly IgnoredPlaylistsManager _ignoredPlaylistsManager;
        private readonly UpdatePlaylistsHelper _updatePlaylistsHelper;
        /// <summary>
        /// Records the artist, album and track ids that AddTracksWithRelatedDataAsync has already
        /// written. It lives as long as this task instance and nothing here clears it, so later
        /// playlists, and later runs on the same instance, skip those ids.
        /// </summary>
        private readonly PlaylistUpdateTempData _updateRunData = new PlaylistUpdateTempData();
        /// <summary>
        /// Buzz category ids whose playlists get a tracklist history snapshot when their history
        /// mode is Default. ShouldSaveTracklistHistoryForCategory checks membership here.
        /// </summary>
        private readonly ConcurrentBag<int> _saveHistoryForBuzzCategories = new ConcurrentBag<int>() {1, 5, 7};
        private readonly PlaylistContainerManager _playlistContainerManager;
        /// <summary>
        /// Named NLog loggers. The summary logger's name matches the file name pattern that
        /// MailLogFile reads at the end of a run.
        /// </summary>
        private readonly Logger _logger;
        private readonly Logger _loggerSummary;
        private Logger _loggerPersonalized;

        /// <summary>
        /// Only stores the injected managers and creates the named loggers. No database or API work
        /// happens until ExecuteAsync.
        /// </summary>
        public UpdatePlaylistInfoTask(
            SpotifyWebApi spotifyWebApi,
            EditorialPlaylistManager editorialPlaylistManager,
            SpotifyPlaylistManager spotifyPlaylistManager,
            SpotifyUserCountryManager spotifyUserCountryManager,
            BuzzAccountManager buzzAccountManager,
            IServiceAccountManager serviceAccountManager,
            SpotifyTrackPopularityManager spotifyTrackPopularityManager,
            SpotifyImageDownloader spotifyImageHandler,
            BuzzManager buzzManager,
            SpotifyPlaylistHistoricTrackListManager historicTrackListManager,
            SpotifyTrackManager spotifyTrackManager,
            PlaylistContainerManager playlistContainerManager,
            IgnoredPlaylistsManager ignoredPlaylistsManager,
            UpdatePlaylistsHelper updatePlaylistsHelper)
        {
            _spotifyWebApi = spotifyWebApi;
            _editorialPlaylistManager = editorialPlaylistManager;
            _spotifyPlaylistManager = spotifyPlaylistManager;
            _spotifyUserCountryManager = spotifyUserCountryManager;
            _buzzAccountManager = buzzAccountManager;
            _serviceAccountManager = serviceAccountManager;
            _spotifyTrackPopularityManager = spotifyTrackPopularityManager;
            _spotifyImageHandler = spotifyImageHandler;
            _buzzManager = buzzManager;
            _historicTrackListManager = historicTrackListManager;
            _spotifyTrackManager = spotifyTrackManager;
            _playlistContainerManager = playlistContainerManager;
            _ignoredPlaylistsManager = ignoredPlaylistsManager;
            _updatePlaylistsHelper = updatePlaylistsHelper;
            _logger = LogManager.GetLogger("UpdatePlaylistInfo");
            _loggerPersonalized = LogManager.GetLogger("UpdatePlaylistInfo-Personalized");
            _loggerSummary = LogManager.GetLogger("UpdatePlaylistInfo-Summary");
        }

        /// <summary>
        /// Entry point for the scheduler. Any exception escaping the update is logged here and
        /// rethrown with the bare throw, so the caller still sees the failure with its original
        /// stack trace.
        /// </summary>
        public async Task<ScheduledTaskLog> ExecuteAsync(Guid scheduledTaskLogId)
        {
            try
            {
                return await UpdatePlaylistsAsync();
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
                throw;
            }
        }

        /// <summary>
        /// Runs one full pass in a fixed order: clear the caches, load the inputs, process all
        /// playlists, save popularity, clear the caches again, fill in the run statistics, then
        /// mail the summary log. Popularity can only be saved after every worker has finished,
        /// because the map is built by all of them.
        /// </summary>
        private async Task<ScheduledTaskLog> UpdatePlaylistsAsync()
        {
            _loggerSummary.Info("Started UpdatePlaylist");

            // Create the task info that we will use to update this ScheduledTaskLog entry
            ScheduledTasksInfo taskInfo = new ScheduledTasksInfo();
            taskInfo.UpdatePlaylistsStart = DateTime.UtcNow;

            // Clears each Buzz import user's cache and the top-companies cache before any playlist
            // is touched. The same call runs again after the pass.
            ClearCacheForBuzzImportUsers();

            _logger.Info("Begin UpdatePlaylistNew.");
            // Each lookup is loaded once and then only read by the concurrent workers. The object
            // initializer evaluates its members in order, so the awaited loads run one after
            // another, not in parallel. A failure in any of them escapes to ExecuteAsync, and no
            // playlist is processed.
            var input = new SpotifyPlaylistInputData
            {
                Playlists = await GetPlaylistToProcessAsync(),
                PlaylistHistoryModes = await GetPlaylistHistoryModesAsync(),
                PlaylistMarkets = await GetPlaylistMarketsAsync(),
                SpotifyUserCountries = GetSpotifyUserCountries(),
                BuzzUsers = await GetBuzzUserCategories(),
                PersonalizedPlaylistsServiceAccount = _serviceAccountManager.GetServiceAccount(MusicService.Spotify, "norraro"),
                PersonalizedPlaylists = GetPersonalizedPlaylists()
            };
            // This editorial total counts every entry, so two entries sharing one Spotify link
            // count twice. The distinct figure is computed further down for taskInfo.
            _logger.Info($@"Done loading playlists from DB. ({input.Playlists.Count} playlists, {input.Playlists.SelectMany(p => p.EditorialPlaylists).Count()} total editorial playlists)");
            _loggerSummary.Info("Will fetch info for {0} playlists", input.Playlists.Count);

            // The returned map holds one popularity value per track id, gathered across every
            // playlist processed in this run.
            TopListData topListData = await GetAndUpdateSpotifyPlaylistDataAsync(input);
            await SaveTrackPopularityAsync(topListData.TrackPopularity);

            ClearCacheForBuzzImportUsers();

            // A failure while computing statistics is logged and not rethrown, so the summary log
            // is still mailed.
            try
            {
                _logger.Info($"Calculating ScheduledTaskInfo");
                taskInfo.UniquePlaylists = input.Playlists.Count();
                // Distinct relies on SpotifyLink's own equality. For example, three editorial
                // entries pointing at two links give 2 here, while the log line above reports 3.
                taskInfo.UniqueEditorialPlaylists = input.Playlists
                    .SelectMany(p => p.EditorialPlaylists)
                    .Select(p => p.SpotifyLink)
                    .Distinct()
                    .Count();
                taskInfo.UniqueBuzzPlaylists = 0;
                taskInfo.UpdatePlaylistsEnd = DateTime.UtcNow;
                _logger.Info($"Done calculating ScheduledTaskInfo");
            }
            catch (Exception e)
            {
                _logger.Error(e, @"Error when calculating ScheduledTaskInfo: {0}", e);
                ErrorLoggingManager.Instance.LogError(e);
            }

            _loggerSummary.Info("Done UpdatePlaylist");
            //save file to disk and mail it
            const string fileName = @"logs/UpdatePlaylistInfo-Summary-" + @"{0}.txt";
            // The sv-SE short date pattern is year-month-day, which gives a name like
            // logs/UpdatePlaylistInfo-Summary-yyyy-MM-dd.txt. DateTime.Today is local time, while
            // the run timestamps above use UTC.
            string logFileDate = string.Format(fileName, DateTime.Today.ToString("d", CultureInfo.GetCultureInfo("sv-SE")));
            MailLogFile(logFileDate);

            return null;
        }

        /// <summary>
        /// Holds the ids of playlists already stored as personalized. The personalization check
        /// uses membership here to tell the manager whether a row for the id already exists.
        /// </summary>
        private ConcurrentHashSet<string> GetPersonalizedPlaylists()
        {
            return new ConcurrentHashSet<string>(_spotifyPlaylistManager.GetPersonalizedPlaylists().Select(p => p.PlaylistId).ToList());
        }

        /// <summary>
        /// Keys Buzz users by username using the default case-sensitive string comparison.
        /// ToDictionary throws on a duplicate username, and that stops the run before any playlist
        /// is processed.
        /// </summary>
        private async Task<ConcurrentDictionary<string, BuzzUser>> GetBuzzUserCategories()
        {
            return new ConcurrentDictionary<string, BuzzUser>((await _buzzAccountManager.GetBuzzUsersAsync(null, (int) MusicService.Spotify))
                .ToDictionary(k => k.Username, v => v));
        }

        /// <summary>
        /// Maps Spotify usernames to country codes. The ToDictionary comparer ignores case, so two
        /// usernames that differ only in case make it throw.
        /// </summary>
        private ConcurrentDictionary<string, string> GetSpotifyUserCountries()
        {
            return new ConcurrentDictionary<string, string>(_spotifyUserCountryManager.GetSpotifyUsersCountry()
                .ToDictionary(k => k.SpotifyUserName, v => v.CountryCode, StringComparer.InvariantCultureIgnoreCase));
        }

        /// <summary>
        /// Maps playlist ids to market codes. GetCountry prefers these over any country derived
        /// from the owner.
        /// </summary>
        private async Task<ConcurrentDictionary<string, string>> GetPlaylistMarketsAsync()
        {
            return new ConcurrentDictionary<string, string>(await _playlistContainerManager.GetPlaylistMarketMappingsAsync(MusicService.Spotify));
        }

        /// <summary>
        /// Holds only the playlists with a custom history save mode. The worker reads it with
        /// GetValueOrDefault, so an id that is not listed gets the enum's default value.
        /// </summary>
        private async Task<ConcurrentDictionary<string, TracklistHistorySaveMode>> GetPlaylistHistoryModesAsync()
        {
            return new ConcurrentDictionary<string, TracklistHistorySaveMode>(
                _historicTrackListManager.GetCustomTracklistHistoryModes()
                    .ToDictionary(k => k.PlaylistId, v => v.SaveMode)
            );
        }

        /// <summary>
        /// Builds the work list from two sources. The first is every non-ignored editorial playlist
        /// whose Spotify id is not among today's updated playlists, always with SaveTracklist true.
        /// The second is whatever GetNotUpdatedPlaylistsAsync returns. Entries are grouped by id
        /// and their SaveTracklist flags are ORed. Example: editorial A plus a manager reference A
        /// with SaveTracklist false merge into one item A with SaveTracklist true and A's editorial
        /// entries. A manager-only id B becomes an item with an empty editorial list.
        /// </summary>
        private async Task<List<SpotifyPlaylistToUpdate>> GetPlaylistToProcessAsync()
        {
            List<EditorialPlaylist> editorialPlaylists = await _editorialPlaylistManager.GetLightweightEditorialPlaylistsAsync(null, false);
            editorialPlaylists = editorialPlaylists.ToList();

            editorialPlaylists = await FilterIgnoredPlaylistsAsync(editorialPlaylists);

            List<PlaylistUpdateReference> selectedWithNotUpdatedPlaylists = await _spotifyPlaylistManager.GetNotUpdatedPlaylistsAsync(DateTime.UtcNow);
            List<PlaylistUpdateReference> spotifyPlaylistUpdateReferencesForCurrentDay = await _spotifyPlaylistManager.GetUpdatedPlaylistsAsync(DateTime.UtcNow);

            // Ids already updated today are left out of the editorial source, so a rerun on the
            // same day does not fetch them again through their editorial entries.
            HashSet<string> updatedPlaylistLookup = Enumerable.ToHashSet(spotifyPlaylistUpdateReferencesForCurrentDay.Select(p => p.PlaylistId));
            var playlistsNotAddededToUpdate = editorialPlaylists
                .Where(p => !updatedPlaylistLookup.Contains(p.SpotifyLink.ExtractPlaylistID()))
                .ToList();

            var playlistLog = new List<PlaylistUpdateReference>();
            playlistLog.AddRange(playlistsNotAddededToUpdate.Select(p => new PlaylistUpdateReference {PlaylistId = p.SpotifyLink.ExtractPlaylistID(), SaveTracklist = true}));
            playlistLog.AddRange(selectedWithNotUpdatedPlaylists);

            // Grouping guarantees one work item per playlist id, so no two workers ever handle the
            // same playlist.
            var selectedWithNotUpdatedPlaylistsGroups = playlistLog.GroupBy(p => p.PlaylistId)
                .Select(p => new PlaylistUpdateReference {PlaylistId = p.Key, SaveTracklist = p.Any(pi => pi.SaveTracklist)}).ToList();

            // Several editorial entries can share one Spotify id, and grouping keeps all of them
            // attached to that id. Only entries not yet updated today are attached.
            var editorialPlaylistDic = playlistsNotAddededToUpdate.GroupBy(p => p.SpotifyLink.ExtractPlaylistID()).ToDictionary(k => k.Key, v => v);
            var result = selectedWithNotUpdatedPlaylistsGroups
                .Select
                (p => new SpotifyPlaylistToUpdate
                {
                    PlaylistId = p.PlaylistId,
                    EditorialPlaylists = editorialPlaylistDic.GetValueOrDefault(p.PlaylistId)?.ToList() ?? new List<EditorialPlaylist>(),
                    SaveTracklist = p.SaveTracklist
                }
                ).ToList();
            return result;
        }

        /// <summary>
        /// Drops editorial playlists whose SpotifyLinkUri exactly matches the id of an ignored
        /// playlist for the Spotify service. The match is plain string equality, so both values
        /// must be stored in the same form.
        /// </summary>
        private async Task<List<EditorialPlaylist>> FilterIgnoredPlaylistsAsync(List<EditorialPlaylist> playlists)
        {
            var ignoredPlaylists = await _ignoredPlaylistsManager.GetIgnoredPlaylistsAsync(null);
            var ignoredSpotifyPlaylists = Enumerable.ToHashSet(ignoredPlaylists
                .Where(p => p.MusicServiceId == (int) MusicService.Spotify)
                .Select(p => p.PlaylistId)
                .Distinct());
            return playlists.Where(p => !ignoredSpotifyPlaylists.Contains(p.SpotifyLinkUri)).ToList();
        }

        /// <summary>
        /// Writes one pipe-separated line per track to output/trackPopularity.csv, bulk-loads that
        /// file into tblSpotifyTrackPopularityLog, deletes the file and prunes old log values. Any
        /// failure is logged and swallowed so the run still finishes. A file left behind by a
        /// failure is overwritten by FileMode.Create on the next run.
        /// </summary>
        private async Task SaveTrackPopularityAsync(ConcurrentDictionary<string, int> trackPopularity)
        {
            try
            {
                // Uses the local calendar day, so every row from one run carries the same date
                // whenever each playlist happened to be fetched.
                var date = DateTime.Today;
                _logger.Debug("Saving track popularity for {0} tracks on day {1}", trackPopularity.Count, date);

                // Store popularity in file to be able to user MySql bulk loader
                var filePath = @"output/trackPopularity.csv";

                using (var saveFile = File.Open(filePath, FileMode.Create))
                using (StreamWriter fileWriter = new StreamWriter(saveFile, Encoding.UTF8))
                {
                    foreach (var popularityItem in trackPopularity)
                    {
                        // Each line is id, date and popularity in that order. For example, a track
                        // with popularity 42 becomes its id, the sv-SE year-month-day date and 42,
                        // joined by pipes. No column list is set on the loader, so this field
                        // order has to match the table's column order.
                        var fileLineData = string.Join("|", popularityItem.Key, date.ToString("d", CultureInfo.GetCultureInfo("sv-SE")), popularityItem.Value);
                        await fileWriter.WriteLineAsync(fileLineData);
                    }
                }

                // Store popularity using MySql bulk loader and temp file
                using (MySqlConnection conn = await DatabaseHandler.GetOpenConnectionAsync())
                {
                    // Local = true makes the client send the file to the server. LineTerminator
                    // matches StreamWriter.WriteLineAsync, whose default newline is
                    // Environment.NewLine. Replace lets a rerun on the same day overwrite rows
                    // that have the same key instead of failing.
                    var loader = new MySqlBulkLoader(conn)
                    {
                        Local = true,
                        FileName = filePath,
                        TableName = "tblSpotifyTrackPopularityLog",
                        FieldTerminator = "|",
                        LineTerminator = Environment.NewLine,
                        ConflictOption = MySqlBulkLoaderConflictOption.Replace,
                        CharacterSet = "utf8"
                    };
                    await loader.LoadAsync();
                }

                // Deleted only after a successful load. An earlier exception jumps to the catch
                // and leaves the file in place.
                File.Delete(filePath);

                // Pruning runs only when the load succeeded, because any earlier exception skips
                // straight to the catch.
                await _spotifyTrackPopularityManager.ClearOldPopularityLogValuesAsync();
                
                _logger.Debug("Done saving track popularity");
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
            }
        }

        /// <summary>
        /// Inserts or updates the playlist row from the fetched data, then runs the personalization
        /// check. When SaveTracklist is set, it also stores the related artists, albums and tracks,
        /// sets earliest-added dates, rewrites the stored tracklist if it changed, and optionally
        /// saves a history snapshot. Exceptions escape to the worker, which logs them.
        /// </summary>
        private async Task SaveSpotifyPlaylistNewAsync(SpotifySpecificData spotifySpecificData, List<UpdatePlaylistTrack> tracks,
            SpotifyPlaylistToUpdate playlistInput, SpotifyPlaylistInputData input, TracklistHistorySaveMode playlistHistoryMode)
        {
            var playlistId = spotifySpecificData.PlaylistId;
            DateTime? latestAdded = _updatePlaylistsHelper.CalculateTrackLatestAdded(tracks);

            var existingSpotifyPlaylist = _spotifyPlaylistManager.GetPlaylistById(spotifySpecificData.PlaylistId);
            // A new row takes the image filename even when it is null. Durations are summed as
            // long, so a long playlist cannot overflow the total.
            if (existingSpotifyPlaylist == null)
            {
                var newPlaylist = new SpotifyPlaylist
                {
                    PlaylistId = spotifySpecificData.PlaylistId,
                    PlaylistUri = spotifySpecificData.SpotifyLink.Uri,
                    CountryCode = spotifySpecificData.Country,
                    Description = spotifySpecificData.Description,
                    Name = spotifySpecificData.Name,
                    User = spotifySpecificData.Username,
                    TrackCount = tracks.Count,
                    Duration = tracks.Sum(t => (long) t.Track.Duration),
                    BuzzCategoryId = spotifySpecificData.BuzzCategoryId,
                    Image = spotifySpecificData.SpotifyImageFilename,
                    TrackLatestAdded = latestAdded,
                    Public = spotifySpecificData.Public,
                    UpdateDate = DateTime.UtcNow
                };
                _spotifyPlaylistManager.AddPlaylist(newPlaylist);
                await DetermineAndUpdatePersonalizedSpotifyData(newPlaylist, tracks, input);
            }
            else
            {
                var updatedPlaylist = existingSpotifyPlaylist;
                updatedPlaylist.CountryCode = spotifySpecificData.Country;
                updatedPlaylist.Description = spotifySpecificData.Description;
                updatedPlaylist.Name = spotifySpecificData.Name;
                updatedPlaylist.User = spotifySpecificData.Username;
                updatedPlaylist.TrackCount = tracks.Count;
                updatedPlaylist.Duration = tracks.Sum(t => (long) t.Track.Duration);
                updatedPlaylist.BuzzCategoryId = spotifySpecificData.BuzzCategoryId;
                // The image is replaced only when a new file was stored, so a failed download
                // keeps the previous filename.
                if (spotifySpecificData.SpotifyImageFilename != null)
                {
                    updatedPlaylist.Image = spotifySpecificData.SpotifyImageFilename;
                }

                updatedPlaylist.TrackLatestAdded = latestAdded;
                updatedPlaylist.Public = spotifySpecificData.Public;
                updatedPlaylist.UpdateDate = DateTime.UtcNow;
                _spotifyPlaylistManager.UpdatePlaylist(updatedPlaylist);
                await SavePlaylistChangesAsync(updatedPlaylist, existingSpotifyPlaylist);
                await DetermineAndUpdatePersonalizedSpotifyData(updatedPlaylist, tracks, input);
            }

            // Without SaveTracklist only the playlist row and its personalized status are updated.
            // Related rows, the stored tracklist and history stay as they were.
            if (playlistInput.SaveTracklist)
            {
                // Artists, albums and tracks are written before the playlist's tracklist is read
                // or replaced.
                await AddTracksWithRelatedDataAsync(tracks);
                var existingTracklist = await _spotifyPlaylistManager.GetTrackListAsync(playlistId);
                // Runs before the change check and the save, so both of them see the tracks as
                // this helper leaves them.
                await _updatePlaylistsHelper.SetEarliestAddedDateAsync(tracks, existingTracklist, playlistId, spotifySpecificData.Username);
                
                // An unchanged tracklist is not rewritten.
                if (_updatePlaylistsHelper.IsTrackListChanged(existingTracklist, tracks))
                {
                    _logger.Info($@"Saving {tracks.Count} tracks for playlist {playlistId}");
                    await _spotifyPlaylistManager.SetSpotifyTrackList(playlistId, tracks);
                    _logger.Info("Done saving {0} tracks for playlist {1}", tracks.Count, playlistId);
                }

                // The history decision does not depend on whether the tracklist changed. Whenever
                // the mode allows it, a snapshot is saved for every run that reaches this point.
                if (ShouldSaveTracklistHistory(spotifySpecificData, playlistHistoryMode))
                {
                    _logger.Debug("Saving historic tracklist for " + playlistId);
                    var now = DateTime.UtcNow;
                    
                    // Use same timestamp when saving all tracks. Save enough information on the track row to
                    // be able to get/reconstruct the full tracklist with added tracks at a certain time point.
                    await _historicTrackListManager.AddSpotifyTrackListHistory(playlistId, tracks, now);
                }
            }
        }

        /// <summary>
        /// Fetches the playlist again through a session authenticated with the personalization
        /// service account and compares it with the tracks from the default client's fetch. A
        /// difference is stored as the playlist being personalized. Any error is logged and not
        /// rethrown, so a failed check never stops the playlist save.
        /// </summary>
        private async Task DetermineAndUpdatePersonalizedSpotifyData(SpotifyPlaylist playlist, List<UpdatePlaylistTrack> currentTracks, SpotifyPlaylistInputData input)
        {
            try
            {
                if (!_updatePlaylistsHelper.ShouldCheckForPersonalizedPlaylist(playlist))
                    return; // Limit number of checks when updating all playlists

                var playlistId = playlist.PlaylistId;
                if (input.PersonalizedPlaylistsServiceAccount == null)
                {
                    _logger.Error("Could not find service account for personalization check of playlist " + playlistId);
                    return;
                }
                
                var authenticatedSession = (SpotifyWebApi) _spotifyWebApi.GetAuthenticatedSession(input.PersonalizedPlaylistsServiceAccount, _serviceAccountManager);
                // Items without a track id are dropped before indexes are assigned, so positions
                // count only the kept items.
                var tracksPlaylist = (await authenticatedSession.GetAllPlaylistTracksByIdAsync(playlistId, null, null))
                    .Where(p => p.track?.id != null)
                    .Select((x, i) => _updatePlaylistsHelper.BuildSpotifyPlaylistTrack(x, i)).ToList();

                var valueChanged = _updatePlaylistsHelper.IsTrackListChanged(currentTracks, tracksPlaylist);
                // This set is the snapshot loaded at the start of the run and is not updated here.
                var playlistExistInDatabase = input.PersonalizedPlaylists.Contains(playlistId);
                var newValue = valueChanged;
                _spotifyPlaylistManager.UpdatePlaylistPersonalizedStatus(playlistId, newValue, playlistExistInDatabase);
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error while checking personalization for playlist " + playlist?.PlaylistId);
            }
        }

        /// <summary>
        /// Always and Never override the category rule, and Default defers to the Buzz category
        /// set. Any other enum value falls through to true.
        /// </summary>
        private bool ShouldSaveTracklistHistory(SpotifySpecificData spotifySpecificData, TracklistHistorySaveMode playlistHistoryMode)
        {
            switch (playlistHistoryMode)
            {
                case TracklistHistorySaveMode.Always:
                    return true;
                case TracklistHistorySaveMode.Never:
                    return false;
                case TracklistHistorySaveMode.Default:
                    return ShouldSaveTracklistHistoryForCategory(spotifySpecificData.BuzzCategoryId);
                default:
                    return true;
            }
        }

        /// <summary>
        /// A playlist whose owner has no Buzz user has a null category, so it gets no history in
        /// Default mode.
        /// </summary>
        private bool ShouldSaveTracklistHistoryForCategory(int? buzzCategory)
        {
            return buzzCategory.HasValue && _saveHistoryForBuzzCategories.Contains(buzzCategory.Value);
        }

        /// <summary>
        /// Compares only the Name of the two objects. When they differ, it records a Name change
        /// dated with the local day, holding the old and new values.
        /// </summary>
        private async Task SavePlaylistChangesAsync(SpotifyPlaylist playlist, SpotifyPlaylist existingPlaylist)
        {
            if (playlist.Name != existingPlaylist.Name)
            {
                var oldValue = existingPlaylist.Name;
                var newValue = playlist.Name;
                await _spotifyPlaylistManager.SavePlaylistChangeAsync(playlist.PlaylistId, DateTime.Today, PlaylistChangeType.Name, oldValue, newValue);
            }
        }

        /// <summary>
        /// Writes only the artists, albums and tracks whose ids are not yet in _updateRunData, then
        /// records those ids so later playlists skip them. Ids are recorded only after each write
        /// returns. If a write throws, its ids stay unrecorded and a later playlist tries them
        /// again.
        /// </summary>
        private async Task AddTracksWithRelatedDataAsync(List<UpdatePlaylistTrack> playlistTracks)
        {
            _logger.Debug($"AddTracksWithRelatedDataAsync for {playlistTracks.Count} tracks");
            // Artists with a blank id are skipped, and repeats within this playlist are collapsed
            // by id before the run-wide check.
            var artists = playlistTracks.SelectMany(t => t.Track.Artists).Where(a => !string.IsNullOrWhiteSpace(a.Id)).DistinctBy(a => a.Id).ToList();
            var artistToUpdate = artists.Where(a => !_updateRunData.AddedArtists.ContainsKey(a.Id)).ToList();
            
            await _spotifyPlaylistManager.AddSpotifyArtistsAsync(artistToUpdate);
            artistToUpdate.ForEach(a => _updateRunData.AddedArtists.TryAdd(a.Id, 0));

            // Albums are filtered the same way: blank ids are dropped, repeats are collapsed, then
            // ids already written in this run are skipped.
            var albums = playlistTracks.Select(t => t.Track.Album).Where(a => !string.IsNullOrWhiteSpace(a.Id)).DistinctBy(a => a.Id).ToList();
            var albumsToUpdate = albums.Where(a => !_updateRunData.AddedAlbums.ContainsKey(a.Id)).ToList();
            await _spotifyPlaylistManager.AddSpotifyAlbumsAsync(albumsToUpdate);
            albumsToUpdate.ForEach(t => _updateRunData.AddedAlbums.TryAdd(t.Id, 0));
            
            // Tracks are checked only against the run-wide set, so the ids the worker keeps decide
            // what reaches the manager.
            var tracksToUpdate = playlistTracks.Select(pt => pt.Track).Where(t => !_updateRunData.AddedTracks.ContainsKey(t.Id)).ToList();
            await _spotifyPlaylistManager.AddSpotifyTracksWithConnectionsAsync(tracksToUpdate);
            tracksToUpdate.ForEach(t => _updateRunData.AddedTracks.TryAdd(t.Id, 0));
        }

        /// <summary>
        /// Runs the local worker for every item in input.Playlists, then logs how many succeeded
        /// and failed and each failure's exception. It returns the popularity map filled along the
        /// way.
        /// </summary>
        private async Task<TopListData> GetAndUpdateSpotifyPlaylistDataAsync(SpotifyPlaylistInputData input)
        {
            var topListData = new TopListData();
            // Sets the process-wide default limit on simultaneous connections per host to 100, so
            // concurrent API requests are not held to the lower default.
            ServicePointManager.DefaultConnectionLimit = 100;
            // These counters are shared by every worker invocation, so they are only changed
            // through Interlocked.
            int spotifyPlaylistIndex = 0;
            var totalCount = input.Playlists.Count;
            var failedRequests = new Dictionary<string, Exception>();
            int succeded = 0;

            // Handles one playlist: fetch it, delete it if gone, resolve category and country,
            // update its editorial entries, build the tracks, record popularity, then save. An
            // exception outside the inner save block marks the playlist as failed. A save
            // exception is only logged, and the playlist still counts as succeeded.
            async Task PlaylistProcess(SpotifyPlaylistToUpdate playlistInput)
            {
                var spotifyPlaylistId = playlistInput.PlaylistId;
                
                try
                {
                    // The number shown is the order in which workers started, not the order in
                    // which they finish.
                    _logger.Info(@"Getting playlist {0} of {1}", Interlocked.Increment(ref spotifyPlaylistIndex), totalCount);

                    var editorialPlaylists = playlistInput.EditorialPlaylists;
                    var spotifySpecificData = await GetSpotifyPlaylistSpecificDataAsync(spotifyPlaylistId);
                    // A removed playlist has its editorial entries and stored row deleted, and
                    // nothing else runs for it.
                    if (spotifySpecificData.PlaylistRemoved)
                    {
                        if (editorialPlaylists != null && editorialPlaylists.Any())
                        {
                            await RemoveEditorialPlaylistsAsync(editorialPlaylists);
                        }

                        await _spotifyPlaylistManager.DeletePlaylistByIdAsync(spotifySpecificData.PlaylistId);
                        return;
                    }

                    // Category and country are both looked up by owner username. An owner who is
                    // not a Buzz user leaves BuzzCategoryId null.
                    var buzzCategory = input.BuzzUsers.GetValueOrDefault(spotifySpecificData.Username)?.BuzzCategoryId;
                    spotifySpecificData.BuzzCategoryId = buzzCategory;
                    var playlistMarket = input.PlaylistMarkets.GetValueOrDefault(spotifyPlaylistId);
                    var spotifyUserCountry = input.SpotifyUserCountries.GetValueOrDefault(spotifySpecificData.Username);
                    // Country priority is the playlist market override, then the Buzz user's
                    // country, then the owner's stored Spotify country. For example, with no
                    // market and a Buzz user whose code is SE, the result is SE whatever the
                    // user-country table holds.
                    string country = GetCountry(playlistMarket, input.BuzzUsers.GetValueOrDefault(spotifySpecificData.Username), spotifyUserCountry);
                    spotifySpecificData.Country = country;

                    // Editorial entries are updated before the playlist row is saved, and each one
                    // is handled separately.
                    if (editorialPlaylists != null && editorialPlaylists.Any())
                    {
                        await UpdateEditorialPlaylistsAsync(editorialPlaylists, spotifySpecificData);
                    }

                    var tracks = spotifySpecificData.Tracks
                        .Select((t, i) => _updatePlaylistsHelper.BuildSpotifyPlaylistTrack(t, i)).ToList();

                    // A popularity of 0 is treated as missing and is not recorded.
                    var tracksWithPopularityInfo = tracks
                        .Where(t => t.Track.Popularity != default(int));

                    foreach (var t in tracksWithPopularityInfo)
                    {
                        // TryAdd keeps the first value written for an id. A track that appears in
                        // several playlists is recorded once, with the value from whichever worker
                        // reached it first.
                        topListData.TrackPopularity.TryAdd(t.Track.Id, t.Track.Popularity);
                    }
                    
                    // An id without a custom mode gets the enum's default value.
                    TracklistHistorySaveMode playlistHistoryMode = input.PlaylistHistoryModes.GetValueOrDefault(spotifyPlaylistId);
                    try
                    {
                        await SaveSpotifyPlaylistNewAsync(spotifySpecificData, tracks, playlistInput, input, playlistHistoryMode);    
                    }
                    catch (Exception ex)
                    {
                        _logger.Error(ex, "Error when saving playlist and tracks in new format.");
                        ErrorLoggingManager.Instance.LogError(ex);
                    }

                    // Counted even when the save above failed, because that exception is caught
                    // and not rethrown.
                    Interlocked.Increment(ref succeded);

                    editorialPlaylists = null;
                    spotifySpecificData = null;
                }
                catch (Exception ex)
                {
                    // The nested try keeps a failure in logging from leaving the worker. Add
                    // throws if the same id is already recorded, and the empty catch swallows that
                    // too.
                    try
                    {
                        _logger.Error(ex, "Could not load playlist: {0}. Exception: {1}", spotifyPlaylistId, ex);
                        ErrorLoggingManager.Instance.LogError(ex);
                        failedRequests.Add(spotifyPlaylistId, ex);
                    }
                    catch (Exception)
                    { }
                }
            }

            // Passes 50 and the worker to the ForEachAsync extension. Because the worker's
            // counters and maps are shared, it is written to run for several playlists at once.
            await input.Playlists.ForEachAsync(50, PlaylistProcess);

            _loggerSummary.Info("Updated {0} playlists. {1} failed.", succeded, failedRequests.Count);
            foreach (var failedRequest in failedRequests)
            {
                _loggerSummary.Error(failedRequest.Value, $@"Playlist: {failedRequest.Key}");
            }

            return topListData;
        }

        /// <summary>
        /// Updates each editorial entry on its own. A failure is logged and the loop continues, so
        /// one bad entry blocks neither the others nor the playlist save. A null sequence does
        /// nothing.
        /// </summary>
        private async Task UpdateEditorialPlaylistsAsync(IEnumerable<EditorialPlaylist> spotifyPlaylistGroup, SpotifySpecificData spotifySpecificData)
        {
            if (spotifyPlaylistGroup != null)
            {
                foreach (var editorialPlaylist in spotifyPlaylistGroup)
                {
                    try
                    {
                        await UpdateEditorialPlaylistAsync(spotifySpecificData, editorialPlaylist);
                    }
                    catch (Exception ex)
                    {
                        ErrorLoggingManager.Instance.LogError(ex);
                        _logger.Error(ex, "Could not save playlist {0}. Exception: {1}", editorialPlaylist.Name, ex.ToString());
                    }
                }
            }
        }

        /// <summary>
        /// Deletes entries one at a time. An exception stops the loop and reaches the worker's
        /// outer catch, so the stored playlist row is not deleted and the playlist counts as
        /// failed.
        /// </summary>
        private async Task RemoveEditorialPlaylistsAsync(IEnumerable<EditorialPlaylist> spotifyPlaylistGroup)
        {
            foreach (EditorialPlaylist editorialPlaylist in spotifyPlaylistGroup)
            {
                await _editorialPlaylistManager.DeleteEditorialPlaylistAsync(editorialPlaylist);
                _logger.Info($@"Removed editorial playlist {editorialPlaylist.ID}, Spotify playlist Id: {editorialPlaylist.SpotifyLink.Uri}");
            }
        }

        /// <summary>
        /// Copies the fetched Spotify fields onto the editorial entry and saves them. Name is
        /// overwritten on every run, while a DisplayName that already has a value is left alone,
        /// and the image filename changes only when a new one was stored.
        /// </summary>
        private async Task<EditorialPlaylist> UpdateEditorialPlaylistAsync(SpotifySpecificData spotifyPlaylist, EditorialPlaylist editorialPlaylist)
        {
            editorialPlaylist.Name = spotifyPlaylist.Name;
            if (string.IsNullOrWhiteSpace(editorialPlaylist.DisplayName))
            {
                editorialPlaylist.DisplayName = spotifyPlaylist.Name; // If we don't have the string displayed yet, set it to the original name as default
            }
            editorialPlaylist.CountryCode = spotifyPlaylist.Country;
            editorialPlaylist.BuzzCategoryId = spotifyPlaylist.BuzzCategoryId;
            editorialPlaylist.OwnerUsername = spotifyPlaylist.Username;
            editorialPlaylist.SpotifyDescription = spotifyPlaylist.Description;
            if (spotifyPlaylist.SpotifyImageFilename != null)
            {
                editorialPlaylist.SpotifyImageFileName = spotifyPlaylist.SpotifyImageFilename;
            }
            
            _logger.Info("Saving playlist: {0}", editorialPlaylist.Name);
            await _editorialPlaylistManager.UpdateSpotifyFieldsAsync(editorialPlaylist, true);
            return editorialPlaylist;
        }

        /// <summary>
        /// Fetches the playlist with a field filter that limits the response to the fields used
        /// below. The first page of the playlist response holds at most 100 tracks, so larger
        /// playlists are fetched again with the paged all-tracks call.
        /// </summary>
        private async Task<SpotifySpecificData> GetSpotifyPlaylistSpecificDataAsync(string playlistId)
        {
            var spotifyPlaylist = await _spotifyWebApi.GetPlaylistByIdAsync(playlistId,
                "uri,name,description,public,images.url,owner.id,tracks.total,tracks.items.added_at,tracks.items.track(id,track_number,artists.id,artists.name,artists.uri,name,duration_ms,uri,external_ids.isrc,popularity,album(id,name,uri,album_type),album.images(url,height,width),preview_url)");

            // A null response from the API wrapper is read as the playlist having been removed.
            // Only PlaylistId and PlaylistRemoved are set.
            if (spotifyPlaylist == null)
            {
                return new SpotifySpecificData {PlaylistId = playlistId, PlaylistRemoved = true};
            }

            IEnumerable<PlaylistTrackItem> trackItems = spotifyPlaylist.Tracks.items;
            // For example, a total of 250 triggers the paged call, while a total of exactly 100
            // keeps the first response's items.
            if (spotifyPlaylist.Tracks.total > 100)
            {
                trackItems = await _spotifyWebApi.GetAllPlaylistTracksByIdAsync(playlistId,
                    "items.added_at,items.track(id,track_number,artists.id,artists.name,artists.uri,name,duration_ms,uri,external_ids.isrc,popularity,album(id,name,uri,album_type),album.images(url,height,width),preview_url),total");
            }

            // Drops items that have no track, no uri or a blank id. ToList stops the filter from
            // running again on each later enumeration.
            trackItems = trackItems.Where(t => t.track?.uri != null && !string.IsNullOrWhiteSpace(t.track.id)).ToList();
            var playlistLink = new SpotifyLink(spotifyPlaylist.uri);
            // Rebuilds the link in the spotify:playlist:id form, so stored URIs share one shape
            // whatever form the API returned.
            playlistLink = new SpotifyLink($"spotify:playlist:{playlistLink.ExtractPlaylistID()}");

            // If storing the image fails, the filename stays null, which both save paths treat as
            // keeping the existing image.
            string spotifyImageFileName = null;
            try
            {
                spotifyImageFileName = await _spotifyImageHandler.StoreLargestPlaylistImageAsync(playlistId, spotifyPlaylist.images?.FirstOrDefault()?.url);
            }
            catch (Exception ex)
            {
                _logger.Error(ex,"Error saving image for playlist {0}", playlistId);
            }

            return new SpotifySpecificData
            {
                SpotifyLink = playlistLink,
                PlaylistId = playlistId,
                Tracks = trackItems,
                Description = spotifyPlaylist.description,
                Name = spotifyPlaylist.name,
                SpotifyImageFilename = spotifyImageFileName,
                Username = spotifyPlaylist.owner?.id,
                Public = spotifyPlaylist.@public
            };
        }
    

        /// <summary>
        /// Returns the first non-blank value among the market override and the Buzz user's country
        /// code, otherwise the user-country value, which may be null.
        /// </summary>
        private static string GetCountry(string playlistMarket, BuzzUser buzzUser, string spotifyUserCountry)
        {
            if (!string.IsNullOrWhiteSpace(playlistMarket))
            {
                return playlistMarket;
            }
            
            if (!string.IsNullOrWhiteSpace(buzzUser?.CountryCode))
            {
                return buzzUser.CountryCode;
            }

            return spotifyUserCountry;
        }

        /// <summary>
        /// Computes an attribute summary for one playlist and saves it: latest Added date, track
        /// count, total duration, tracks added in the last seven days and today, and average energy
        /// and tempo. The averages use the stored features of at most 100 distinct track ids. If
        /// fetching those features fails, both averages stay null and the other values are still
        /// saved.
        /// </summary>
        private async Task<EditorialPlaylistAttributes> SaveTracksAttributeAsync(SpotifyLink uri, List<UpdatePlaylistTrack> tracks, string country)
        {
            _logger.Info("Getting track attributes for playlist {0}", uri.Uri);
            IEnumerable<LocalSpotifyTrack> localTracks = Enumerable.Empty<LocalSpotifyTrack>();

            try
            {
                var tracksToFetch = tracks.Select(t => t.Track.Id).Distinct().Take(100).ToList();
                localTracks = await _spotifyTrackManager.GetFullLocalTracksAsync(tracksToFetch);
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Unable to get extended tracks for playlist {0}", uri.Uri);
            }

            // Values at or below 0.01 are left out of the averages. For example, energies 0.8, 0.0
            // and 0.6 average to 0.7.
            double? averageEnergy = null, averageTempo = null;
            if (localTracks.Count() > 0)
            {
                averageEnergy = localTracks.Where(t => t.Energy > 0.01).Average(t => t.Energy);
                averageTempo = localTracks.Where(t => t.Tempo > 0.01).Average(t => t.Tempo);
            }

            var latestChange = tracks.Max(p => p.Added);
            var trackCount = tracks.Count;
            var trackDuration = tracks.Sum(t => t.Track.Duration);
            // The week window starts at local midnight seven days back, so it covers today plus
            // the seven previous days.
            var tracksAddedLastWeek = tracks.Count(t => t.Added.HasValue && t.Added.Value >= DateTime.Today.AddDays(-7));
            var tracksAddedToday = tracks.Count(t => t.Added.HasValue && t.Added.Value.Date == DateTime.Today.Date);

            var editorialPlaylistAttribute = new EditorialPlaylistAttributes(uri.Uri)
            {
                Changed = latestChange,
                TrackCount = trackCount,
                TrackDuration = trackDuration,
                TracksAddedThisWeek = tracksAddedLastWeek,
                TracksAddedToday = tracksAddedToday,
                CountryCode = country,
                Energy = averageEnergy,
                Tempo = averageTempo
            };
            await _editorialPlaylistManager.SaveAttributesAsync(editorialPlaylistAttribute);
            _logger.Info("Done getting track attributes for playlist {0}", uri.Uri);

            return editorialPlaylistAttribute;
        }

        /// <summary>
        /// Clears the cache of each Buzz import user, then the top-companies cache.
        /// </summary>
        private void ClearCacheForBuzzImportUsers()
        {
            foreach (var buzzImportUser in _buzzManager.GetBuzzImportUsers())
            {
                _buzzManager.ClearBuzzImportUserCache(buzzImportUser);
            }

            _buzzManager.ClearTopBuzzCompaniesCache();
        }

        /// <summary>
        /// Reads the whole file and mails it as the message body. A missing or unreadable file only
        /// logs a warning and sends nothing, and a failed send is also only logged. The
        /// parameterless SmtpClient takes its host settings from the application configuration.
        /// </summary>
        private void MailLogFile(string fileName)
        {
            string logContent = null;
            try
            {
                using (var reader = new StreamReader(fileName))
                {
                    logContent = reader.ReadToEnd();
                }
            }
            catch (Exception)
            {
                _logger.Warn("Could not read file");
            }

            if (logContent != null)
            {
                try
                {
                    new SmtpClient().Send(new MailMessage("playlist.reports@mail.example", "playlist.reports@mail.example", "Norraro: Update Playlists", logContent));
                }
                catch (Exception)
                {
                    _logger.Warn("Could not mail log file");
                }
            }
        }

        /// <summary>
        /// Holds the track-id-to-popularity map that the workers fill concurrently. The getter-only
        /// property keeps the same dictionary for the object's whole lifetime.
        /// </summary>
        private class TopListData
        {
            public TopListData()
            {
                TrackPopularity = new ConcurrentDictionary<string, int>();
            }


            public ConcurrentDictionary<string, int> TrackPopularity { get; }
        }

        /// <summary>
        /// Holds per-playlist data from the API plus the Country and BuzzCategoryId values the
        /// worker resolves. When PlaylistRemoved is true, only PlaylistId is set.
        /// </summary>
        private class SpotifySpecificData
        {
            public SpotifyLink SpotifyLink { get; set; }
            public string PlaylistId { get; set; }
            public string Name { get; set; }
            public string Description { get; set; }
            public string Country { get; set; }
            public bool PlaylistRemoved { get; set; }
            public IEnumerable<PlaylistTrackItem> Tracks { get; set; }
            public string SpotifyImageFilename { get; set; }
            public int? BuzzCategoryId { get; set; }
            public string Username { get; set; }
            public bool Public { get; set; }
        }

        /// <summary>
        /// Holds the lookups loaded once per run. The workers only read them.
        /// </summary>
        private class SpotifyPlaylistInputData
        {
            public List<SpotifyPlaylistToUpdate> Playlists { get; set; }
            public ConcurrentDictionary<string, TracklistHistorySaveMode> PlaylistHistoryModes { get; set; }
            public ConcurrentDictionary<string, string> PlaylistMarkets { get; set; }
            public ConcurrentDictionary<string, string> SpotifyUserCountries { get; set; }
            public ConcurrentDictionary<string, BuzzUser> BuzzUsers { get; set; }
            public ServiceAccount PersonalizedPlaylistsServiceAccount { get; set; }
            public ConcurrentHashSet<string> PersonalizedPlaylists { get; set; }
        }

        /// <summary>
        /// One work item per Spotify playlist id. EditorialPlaylists starts as an empty list, and
        /// the query that builds the items also substitutes an empty list when an id has no
        /// entries.
        /// </summary>
        public class SpotifyPlaylistToUpdate
        {
            public SpotifyPlaylistToUpdate()
            {
                EditorialPlaylists = new List<EditorialPlaylist>();
            }

            public string PlaylistId { get; set; }
            public bool SaveTracklist { get; set; }
            public List<EditorialPlaylist> EditorialPlaylists { get; set; }
        }
    }
}
