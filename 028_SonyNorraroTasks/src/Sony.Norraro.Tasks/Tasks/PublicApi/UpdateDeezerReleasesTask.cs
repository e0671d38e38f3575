/*
 * Refreshes each application's Deezer releases from its configured album and single playlists,
 * then pushes the changes to search. ExecuteAsync reads two playlist IDs per application from
 * settings, fetches each playlist and turns it into releases through BuildReleasesAsync, and
 * compares the result with what the release manager already holds. The new set is stored for that
 * application, and both the new and the vanished releases are gathered into shared bags. After
 * every application is handled, vanished releases are deleted from the search index and current
 * ones are indexed.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MoreLinq;
using Newtonsoft.Json;
using NLog;
using Sony.Norraro.Contracts.Abstractions;
using Sony.Norraro.Contracts.Definitions;
using Sony.Norraro.Contracts.Entities;
using Sony.Norraro.Core.Releases;
using Sony.Norraro.Core.Settings;
using Sony.Norraro.DeezerAPI;
using Sony.Norraro.DeezerAPI.Model;
using Sony.Norraro.ErrorLogging;
using Sony.Norraro.Utility.Extensions;

namespace Sony.Norraro.Tasks.Tasks.PublicApi
{
    public class UpdateDeezerReleasesTask : IScheduledTask
    {
        private readonly IApplicationInstanceManager _applicationInstanceManager;
        private readonly DeezerApi _deezerApi;
        private readonly SettingsManager _settingsManager;
        private readonly DeezerReleaseManager _deezerReleaseManager;
        private readonly ISearchManager _searchManager;
        private readonly Logger _logger;

        public UpdateDeezerReleasesTask(IApplicationInstanceManager applicationInstanceManager,
            DeezerApi deezerApi, 
            SettingsManager settingsManager, 
            DeezerReleaseManager deezerReleaseManager, 
            ISearchManager searchManager)
        {
            _applicationInstanceManager = applicationInstanceManager;
            _deezerApi = deezerApi;
            _settingsManager = settingsManager;
            _deezerReleaseManager = deezerReleaseManager;
            _searchManager = searchManager;
            _logger = LogManager.GetLogger("DeezerReleases");
        }

        /// <summary>
        /// Each application is handled inside its own try block, so a failure in one application is
        /// logged and the others still run; the search index is updated only once, after all of
        /// them.
        /// </summary>
        public async Task<ScheduledTaskLog> ExecuteAsync(Guid scheduledTaskLogId)
        {
            var applications = _applicationInstanceManager.GetApplications();
            // These bags collect results across every application so that the search delete and
            // index calls happen once, after ForEachAsync returns.
            var allDeezerReleases = new ConcurrentBag<DeezerRelease>();
            var allRemovedReleases = new ConcurrentBag<DeezerRelease>();
            await applications.ForEachAsync(5, async application =>
            {
                try
                {
                    var releases = new List<DeezerRelease>();

                    // A value of 0 means the playlist is not configured for this application, and
                    // the matching fetch is skipped.
                    var albumPlaylistId = _settingsManager.GetIntSetting("DeezerReleaseAlbumPlaylistId", application);
                    var singleId = _settingsManager.GetIntSetting("DeezerReleaseSinglePlaylistId", application);

                    // This only logs; it does not return. With both IDs at 0, releases stays
                    // empty, so every stored release for the application ends up in the removed
                    // set.
                    if (albumPlaylistId == 0 && singleId == 0)
                    {
                        _logger.Debug($"No playlists configured for {application.Name}");
                    }

                    _logger.Info($"Getting releases for {application.Name}");
                    if (albumPlaylistId != 0)
                    {
                        _logger.Info($"Getting tracks from album playlist {albumPlaylistId}");
                        var albumPlaylist = await _deezerApi.GetPlaylistAsync(albumPlaylistId);
                        // If the playlist or its track list comes back null, a warning is logged
                        // and that release type adds nothing for this run.
                        if (albumPlaylist?.tracks != null)
                        {
                            var albumReleases = await BuildReleasesAsync(albumPlaylist, ReleaseType.Album, application.ID);
                            _logger.Info($"Found {albumReleases.Count} album releases for {application.Name}");
                            releases.AddRange(albumReleases);
                        }
                        else
                        {
                            _logger.Warn($"Could not get album playlist {albumPlaylistId}");
                        }
                    }

                    if (singleId != 0)
                    {
                        _logger.Info($"Getting tracks from single playlist {singleId}");
                        var singlePlaylist = await _deezerApi.GetPlaylistAsync(singleId);
                        if (singlePlaylist?.tracks != null)
                        {
                            var singleReleases = await BuildReleasesAsync(singlePlaylist, ReleaseType.Single, application.ID);
                            _logger.Info($"Found {singleReleases.Count} single releases for {application.Name}");
                            releases.AddRange(singleReleases);
                        }
                        else
                        {
                            _logger.Warn($"Could not get single playlist {singleId}");
                        }
                    }

                    // Reads the stored releases before SetReleases overwrites them, keeping those
                    // whose ID matches none of the freshly built releases. With stored IDs {1, 2,
                    // 3} and fresh IDs {2, 3}, release 1 is treated as removed.
                    var playlistRemovedTracks = _deezerReleaseManager.GetReleases(application)
                        .ExceptBy(releases, release => release.ID);

                    _logger.Info($"Storing releases for {application.Name}");
                    // The fresh list is stored even when it is empty, so an unreachable playlist
                    // leaves nothing stored for its type.
                    _deezerReleaseManager.SetReleases(application, releases);
                    releases.ForEach(r => allDeezerReleases.Add(r));

                    playlistRemovedTracks.ForEach(r => allRemovedReleases.Add(r));

                    _logger.Info($"Done getting releases for {application.Name}");
                }
                catch (Exception e)
                {
                    // When the exception is thrown before SetReleases, the application's stored
                    // releases are left unchanged and nothing from it reaches the search index.
                    ErrorLoggingManager.Instance.LogError(e);
                    _logger.Error($"Error getting releases for {application.Name}: {e}");
                }
            });

            _logger.Info("Indexing deezer releases");
            // Deletion runs before indexing, and each call is made only when there is something to
            // send.
            if (allRemovedReleases.Any())
            {
                await _searchManager.DeleteDeezerReleasesAsync(allRemovedReleases.ToList());
            }
            
            if (allDeezerReleases.Any())
            {
                await _searchManager.IndexDeezerReleasesAsync(allDeezerReleases.ToList());
            }
                
            _logger.Info("All done with deezer releases");
            // No ScheduledTaskLog is built; the caller receives null.
            return null;
        }

        /// <summary>
        /// Makes one release per distinct album in the playlist. The playlist's tracks and data
        /// must be non-null; the caller checks only tracks.
        /// </summary>
        private async Task<List<DeezerRelease>> BuildReleasesAsync(PlaylistResponse albumPlaylist, Contracts.Definitions.ReleaseType releaseType, int applicationId)
        {
            var list = new List<DeezerRelease>();

            // DistinctBy keeps the first track of each album, so tracks A1 and A2 from album 10
            // plus B1 from album 11 give two releases, built from A1 and B1.
            var trackItems = albumPlaylist.tracks.data.DistinctBy(t => t.album.id).ToList();
            if (!trackItems.Any()) return list;

            foreach (var track  in trackItems)
            {
                // The album's cover is stored as the image filename, and the track ID is converted
                // to a string.
                var release = new DeezerRelease
                {
                    ApplicationID = applicationId,
                    ReleaseType = releaseType,
                    AlbumID = track.album.id,
                    AlbumName = track.album.title,
                    TrackId = track.id.ToString(),
                    TrackName = track.title,
                    ArtistName = track.artist.name,
                    ArtistId = track.artist.id,
                    ImageFilename = track.album.cover,
                };

                list.Add(release);
            }

            return list;
        }
    }
}
