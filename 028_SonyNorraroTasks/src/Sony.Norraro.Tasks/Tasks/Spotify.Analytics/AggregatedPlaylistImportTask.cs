/*
 * Imports each day's Spotify playlist track-stream files into the database and then derives that
 * day's aggregates. ExecuteAsync walks a fixed start date through today, newest first. For each
 * day with unimported files it bulk-loads every file and collects playlist IDs not yet tracked. It
 * then looks those IDs up through the Spotify Web API, registers them for tracking, aggregates the
 * streams and computes category streams, recording progress after each step. The known-playlist
 * and owner sets are loaded once per instance behind a semaphore and shared by all dates, and a
 * streams summary is recalculated at the end only if some file was imported.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MoreLinq;
using NLog;
using Sony.Norraro.Contracts.Abstractions;
using Sony.Norraro.Contracts.Definitions;
using Sony.Norraro.Contracts.Entities;
using Sony.Norraro.Playlists.Spotify;
using Sony.Norraro.Playlists.Spotify.Model;
using Sony.Norraro.SpotifyAnalytics;
using Sony.Norraro.SpotifyAnalytics.Data;
using Sony.Norraro.SpotifyAnalytics.Models;
using Sony.Norraro.SpotifyWebAPI;
using Sony.Norraro.Utility.Extensions;

namespace Sony.Norraro.Tasks.Tasks.Spotify.Analytics
{
    public class AggregatedPlaylistImportTask : AggregatedImportTaskBase
    {
        private readonly SpotifyAnalyticsManager _spotifyAnalyticsManager;
        private readonly SpotifyPlaylistManager _spotifyPlaylistManager;
        private readonly IBuzzAccountManager _buzzAccountManager;
        private readonly SpotifyAnalyticsPlaylistAggregation _spotifyAnalyticsPlaylistAggregation;
        private readonly CalculatePlaylistCategoryStreams _calculatePlaylistCategoryStreams;
        private readonly PlaylistStreamsSummaryCalculator _playlistStreamsSummaryCalculator;
        private readonly SpotifyWebApi _spotifyWebApi;
        private readonly ILogger _logger;

        /// <summary>
        /// Guards the one-time load of _norraroPlaylistData so that callers arriving together wait
        /// for a single load instead of each querying.
        /// </summary>
        private readonly SemaphoreSlim _norraroPlaylistDataSemaphore = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Null until first loaded, then reused for the instance's lifetime, including by
        /// IdentifyPlaylistsToAdd.
        /// </summary>
        private NorraroPlaylistData _norraroPlaylistData;

        public AggregatedPlaylistImportTask(SpotifyStreamingAggregatedReportApi aggregatedReportApi, SpotifyAnalyticsManager spotifyAnalyticsManager, SpotifyPlaylistManager spotifyPlaylistManager, IBuzzAccountManager buzzAccountManager, SpotifyAnalyticsPlaylistAggregation spotifyAnalyticsPlaylistAggregation, CalculatePlaylistCategoryStreams calculatePlaylistCategoryStreams, PlaylistStreamsSummaryCalculator playlistStreamsSummaryCalculator, SpotifyWebApi spotifyWebApi) : base(aggregatedReportApi)
        {
            _spotifyAnalyticsManager = spotifyAnalyticsManager;
            _spotifyPlaylistManager = spotifyPlaylistManager;
            _buzzAccountManager = buzzAccountManager;
            _spotifyAnalyticsPlaylistAggregation = spotifyAnalyticsPlaylistAggregation;
            _calculatePlaylistCategoryStreams = calculatePlaylistCategoryStreams;
            _playlistStreamsSummaryCalculator = playlistStreamsSummaryCalculator;
            _spotifyWebApi = spotifyWebApi;
            _logger = LogManager.GetLogger("SpotifyStreamingAggregatedReportApi");
        }

        public override async Task<ScheduledTaskLog> ExecuteAsync(Guid scheduledTaskLogId)
        {
            var taskLog = new ScheduledTaskLog();

            var historicalImportStart = new DateTime(2018, 3, 21);
            var historicalImportEnd = DateTime.Today;
            // Reversed so the most recent days are processed first.
            var datesToImport = historicalImportStart.GetDateRangeTo(historicalImportEnd).Reverse().ToList();

            // DownloadFileAsync writes into this relative folder, so it must exist before any file
            // is fetched.
            if (!Directory.Exists(TempFolder))
            {
                Directory.CreateDirectory(TempFolder);
            }

            var supportedFileTypes = new List<SpotifyS3FileType> { SpotifyS3FileType.PlaylistTrackStreams };

            // Set by any imported file on any day; it gates the single summary recalculation after
            // all dates.
            var hasImportedPlaylistStreams = false;

            await datesToImport.ForEachAsync(1, async (date) =>
            {
                var filesToImport = await GetFilesToImport(date, supportedFileTypes);
                _logger.Debug($"Found {filesToImport.Count} files for {date.ToShortDateString()}");

                var playlistFiles = filesToImport.Where(p => p.FileType == SpotifyS3FileType.PlaylistTrackStreams && p.Version == 2).ToList();

                if (playlistFiles.Any())
                {
                    // Set only inside the per-file handler after a file is stored and marked, so
                    // the day's follow-up work runs only if at least one file got that far.
                    var importedPlaylistsForDay = false;

                    var playlistData = await GetNorraroPlaylistDataAsync();
                    // Created per date, so only IDs seen in this day's files are looked up. It is
                    // shared by all of this day's per-file handlers.
                    var playlistIdsToAdd = new ConcurrentDictionary<string, byte>(); // empty byte to represent HashSet<string>()

                    // playlists
                    await playlistFiles.ForEachAsync(2, async (playlistFile) =>
                    {
                        var localPath = await DownloadFileAsync(playlistFile);

                        _logger.Debug("Reading playlists streams from " + playlistFile.FilePath);

                        var playlists = ReadNJsonData<SpotifyPlaylistAggregatedStreamV2>(localPath, playlistFile.DistributorId).ToList();

                        foreach (var playlist in playlists)
                        {
                            // playlist stream is for the entire playlist link - convert that to just the playlist ID
                            var spotifyLink = new SpotifyLink(playlist.PlaylistUri, false);
                            var spotifyPlaylistId = spotifyLink.ExtractPlaylistID();

                            // Queues IDs missing from the known set. The ContainsKey check
                            // together with TryAdd means an ID seen in several rows or files is
                            // queued once.
                            if (!playlistData.AllPlaylists.Contains(spotifyPlaylistId) && !playlistIdsToAdd.ContainsKey(spotifyPlaylistId))
                            {
                                playlistIdsToAdd.TryAdd(spotifyPlaylistId, default(byte));
                            }

                            // Rows are changed in place, so the stored PlaylistUri holds the bare
                            // ID rather than the link.
                            playlist.PlaylistUri = spotifyPlaylistId;
                        }

                        _logger.Debug("Importing playlists streams from " + playlistFile.FilePath);
                        // With the Replace option, incoming rows that collide on a key replace
                        // existing ones, so reloading a file after an interrupted run overwrites
                        // rather than duplicates.
                        PetaPoco.Business.PetaPocoRepository.Instance.ImportBulkFileLoader(playlists, MySql.Data.MySqlClient.MySqlBulkLoaderConflictOption.Replace);
                        _logger.Debug("Done importing playlists streams from " + playlistFile.FilePath);

                        // Marked only after the bulk load succeeds. If loading throws, the file
                        // stays unmarked and GetFilesToImport returns it on the next run.
                        MarkAsProcessed(date, playlistFile);

                        importedPlaylistsForDay = true;
                        hasImportedPlaylistStreams = true;

                        // The local copy is removed only after the file is marked.
                        File.Delete(localPath);
                    });

                    if (importedPlaylistsForDay)
                    {
                        // identify new playlists to create
                        try
                        {
                            _logger.Debug("Begin identifying new playlists.");
                            // Reads _norraroPlaylistData, which was loaded by
                            // GetNorraroPlaylistDataAsync above before any file was read.
                            var playlistsToAdd = await IdentifyPlaylistsToAdd(playlistIdsToAdd);
                            _logger.Debug($"Found {playlistsToAdd.Count} new playlists to add");

                            await _spotifyPlaylistManager.AddSpotifyPlaylistsForTrackingAsync(playlistsToAdd);
                        }
                        catch (Exception exc)
                        {
                            // Errors from lookup or registration are logged and swallowed, so the
                            // day's aggregation below still runs.
                            _logger.Error(exc);
                        }

                        // aggregate imported track streams
                        var playlists = await _spotifyAnalyticsManager.GetPlaylistsWithStreams(date);

                        // Read after this day's imports, so it also includes files imported for
                        // this date on earlier runs. The same list is passed to both progress
                        // markers below.
                        var importedFilesForToday = _spotifyAnalyticsManager.GetImportedFiles(date)
                            .Where(p => p.FileType == SpotifyS3FileType.PlaylistTrackStreams && p.Version == 2).ToList();

                        // Category streams are computed only after aggregation, and each step's
                        // marker is set only once that step has finished.
                        await _spotifyAnalyticsPlaylistAggregation.AggregatePlaylistStreamsAsync(playlists, date);

                        await _spotifyAnalyticsManager.SetMarketsAsAggregated(importedFilesForToday, date);

                        // calculate SpotifyPlaylistStreamsCategory
                        await _calculatePlaylistCategoryStreams.CalculatePlaylistCategoryStreamsAsync(date);
                        await _spotifyAnalyticsManager.SetMarketsAsCalculatedCategoryStreams(importedFilesForToday, date);
                    }
                }
            });

            // recalculate playlist streams summary if new streams were imported
            if (hasImportedPlaylistStreams)
            {
                // Runs once after every date rather than per day. A failure here is only logged,
                // so the task still returns its log.
                try
                {
                    await _playlistStreamsSummaryCalculator.SetPlaylistStreamsSummaryAsync();
                }
                catch (Exception exc)
                {
                    _logger.Error(exc);
                }
            }

            // The log is returned exactly as created; nothing in this method fills it.
            return taskLog;
        }

        /// <summary>
        /// Each queued ID is fetched from the Spotify Web API. Null responses are skipped, and a
        /// failing ID is logged without stopping the others. Results are gathered in a
        /// ConcurrentBag, so their order need not follow the input.
        /// </summary>
        private async Task<List<SpotifyPlaylistTrackingReference>> IdentifyPlaylistsToAdd(ConcurrentDictionary<string, byte> playlistIdsToAdd)
        {
            var playlistsToAdd = new ConcurrentBag<SpotifyPlaylistTrackingReference>();

            await playlistIdsToAdd.Keys.ForEachAsync(2, async (playlistId) =>
            {
                try
                {
                    var playlistResponse = await _spotifyWebApi.GetPlaylistByIdAsync(playlistId);

                    if (playlistResponse != null)
                    {
                        // The tracklist is saved when the owner is among the users in
                        // BuzzImportUsers, compared without regard to case.
                        var saveTracklist = _norraroPlaylistData.BuzzImportUsers.Contains(playlistResponse.owner.id);

                        playlistsToAdd.Add(new SpotifyPlaylistTrackingReference()
                        {
                            PlaylistId = playlistId,
                            Name = playlistResponse.name,
                            User = playlistResponse.owner.id,
                            SaveTracklist = saveTracklist
                        });
                    }
                }
                catch (Exception exc)
                {
                    _logger.Error(exc);
                }
            });

            return playlistsToAdd.ToList();
        }

        private async Task<NorraroPlaylistData> GetNorraroPlaylistDataAsync()
        {
            // Only one caller at a time checks and fills the cache, so the two manager queries run
            // once per instance and later calls just return the stored object.
            await _norraroPlaylistDataSemaphore.WaitAsync();

            try
            {
                if (_norraroPlaylistData == null)
                {
                    var playlistIds = await _spotifyPlaylistManager.GetAllPlaylistIdsAsync();
                    // Built with the default comparer, so playlist ID lookups are case-sensitive.
                    var allPlaylists = Enumerable.ToHashSet(playlistIds);

                    // Keeps the usernames of Spotify users in either of the two categories,
                    // compared case-insensitively.
                    var buzzUsers = Enumerable.ToHashSet((await _buzzAccountManager.GetBuzzUsersAsync(buzzCategoryId: null, musicServiceId: (int)MusicService.Spotify))
                        .Where(p => p.BuzzCategoryId == (int)StaticBuzzCategory.FilterSpotifyPlaylists || p.BuzzCategoryId == (int)StaticBuzzCategory.WorldwideNewMusic)
                        .Select(p => p.Username), StringComparer.InvariantCultureIgnoreCase);

                    _norraroPlaylistData = new NorraroPlaylistData()
                    {
                        AllPlaylists = allPlaylists,
                        BuzzImportUsers = buzzUsers
                    };
                }
            }
            finally
            {
                // Released in finally, so a failed load frees the semaphore and the next caller
                // attempts the load again.
                _norraroPlaylistDataSemaphore.Release();
            }

            return _norraroPlaylistData;
        }

        /// <summary>
        /// Holds the cached lookups: IDs of playlists already known, and owner names whose
        /// playlists get tracklists saved.
        /// </summary>
        class NorraroPlaylistData
        {
            public HashSet<string> AllPlaylists { get; set; }
            public HashSet<string> BuzzImportUsers { get; set; }
        }
    }
}
