/*
 * Refreshes the album and single releases of every application from two configured Spotify
 * playlists, then updates the search index, purges the CDN release endpoints and reports row
 * counts. ExecuteAsync runs each application through ForEachAsync, calls GetReleasesAsync once per
 * release type, saves the results and collects both current and vanished releases into shared
 * bags. GetReleasesAsync fetches playlist tracks, keeps one track per album, adds audio features
 * from PlaylistGenerationManager and stores cover art through TrySaveImageAsync. Indexing and CDN
 * purging run once, only after every application has been handled.
 */
using System;
using System.Collections.Concurrent;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using CacheCow.Client;
using MoreLinq;
using NLog;
using Sony.Norraro.Contracts.Abstractions;
using Sony.Norraro.Contracts.Definitions;
using Sony.Norraro.Contracts.Entities;
using Sony.Norraro.Core.Factory;
using Sony.Norraro.Core.Releases;
using Sony.Norraro.Core.Settings;
using Sony.Norraro.DistributedCaching;
using Sony.Norraro.PlaylistGeneration;
using Sony.Norraro.Search;
using Sony.Norraro.SpotifyWebAPI;
using Sony.Norraro.SpotifyWebAPI.Model;
using Sony.Norraro.Utility.Extensions;
using Image = System.Drawing.Image;
using Track = Sony.Norraro.Contracts.Entities.Track;

namespace Sony.Norraro.Tasks.Tasks.PublicApi
{
    /// <summary>
    /// Scheduled task that rebuilds stored releases per application and keeps the search index in
    /// step with them.
    /// </summary>
    public class UpdateSpotifyReleases : IScheduledTask
    {
        private readonly SpotifyWebApi _spotifyWebApi;
        private readonly ReleasesManager _releasesManager;
        private readonly IApplicationInstanceManager _applicationInstanceManager;
        private readonly ImageFactory _imageFactory;
        private readonly PlaylistGenerationManager _playlistGenerationManager;
        private readonly DistributedCacheHandler _distributedCacheHandler;
        private readonly SearchManager _searchManager;
        private readonly DistributedCachingStore _distributedCachingStore;
        private readonly ICDNCacheManager _cdnCacheManager;
        private readonly SettingsManager _settingsManager;

        private readonly Logger _logger;

        /// <summary>
        /// All collaborators are injected; the logger is fixed to the "SpotifyReleases" name rather
        /// than the class name.
        /// </summary>
        public UpdateSpotifyReleases(SpotifyWebApi spotifyWebApi, ReleasesManager releasesManager,
            IApplicationInstanceManager applicationInstanceManager, ImageFactory imageFactory, PlaylistGenerationManager playlistGenerationManager,
            DistributedCacheHandler distributedCacheHandler, SearchManager searchManager, DistributedCachingStore distributedCachingStore,
            ICDNCacheManager cdnCacheManager, SettingsManager settingsManager)
        {
            _spotifyWebApi = spotifyWebApi;
            _releasesManager = releasesManager;
            _applicationInstanceManager = applicationInstanceManager;
            _imageFactory = imageFactory;
            _playlistGenerationManager = playlistGenerationManager;
            _distributedCacheHandler = distributedCacheHandler;
            _searchManager = searchManager;
            _distributedCachingStore = distributedCachingStore;
            _cdnCacheManager = cdnCacheManager;
            _settingsManager = settingsManager;

            _logger = LogManager.GetLogger("SpotifyReleases");
        }

        public async Task<ScheduledTaskLog> ExecuteAsync(Guid scheduledTaskLogId)
        {
            // The two data logs share one start time and are returned inside the single task log;
            // errors from any application land on both of them.
            ScheduledTaskLog taskInfo = new ScheduledTaskLog();
            var spotifyAlbumReleaseDataTask = new ScheduledTaskDataLog("SpotifyReleases-Album", DateTimeOffset.UtcNow, scheduledTaskLogId);
            var spotifySingleReleaseDataTask = new ScheduledTaskDataLog("SpotifyReleases-Single", DateTimeOffset.UtcNow, scheduledTaskLogId);

            _logger.Info("Begin UpdateSpotifyReleases");
            // Concurrent bags are needed because the per-application lambdas below add to these
            // collections in parallel.
            var allReleases = new ConcurrentBag<Release>();
            var allRemovedReleases = new ConcurrentBag<Release>();

            var applications = _applicationInstanceManager.GetApplications();

            // This is a process-wide setting, so it also affects every other HTTP connection in
            // the process, not just the image and API calls here.
            ServicePointManager.DefaultConnectionLimit = 100;

            await applications.ForEachAsync(5, async app =>
            {
                _logger.Info("Getting settings for " + app.Name);

                var albumUri = _settingsManager.GetStringSetting("ReleaseAlbumPlaylistUrl", app);
                var singleUri = _settingsManager.GetStringSetting("ReleasePlaylistUrl", app);

                var releases = new ConcurrentBag<Release>();

                try
                {
                    // Existing releases are read before the new ones are saved, so they can be
                    // compared against the fresh playlist data to find removals.
                    var existingReleases = _releasesManager.GetReleases(app, null).ToList();

                    var albumReleases = await GetReleasesAsync(app, albumUri, ReleaseType.Album);

                    _logger.Info("Found {0} album releases for {1}", albumReleases.Count, app.Name);

                    albumReleases.ForEach(releases.Add);

                    // ToDictionary throws on a duplicate TrackLink; that exception is caught below
                    // and marks the whole application as failed.
                    var albumReleaseLinks = albumReleases.ToDictionary(k => k.TrackLink, v => v.ID);
                    // With a blank playlist setting GetReleasesAsync returns nothing, so the link
                    // set is empty and every stored album release of this application counts as
                    // removed.
                    var removedAlbumReleases =
                        existingReleases.Where(a => a.ReleaseType == ReleaseType.Album && !albumReleaseLinks.ContainsKey(a.TrackLink));

                    var singleReleases = await GetReleasesAsync(app, singleUri, ReleaseType.Single);

                    _logger.Info("Found {0} single releases for {1}", singleReleases.Count, app.Name);

                    singleReleases.ForEach(releases.Add);

                    var singleReleaseLinks = singleReleases.ToDictionary(k => k.TrackLink, v => v.ID);
                    var removedSingleReleases = existingReleases.Where(a =>
                        a.ReleaseType == ReleaseType.Single && !singleReleaseLinks.ContainsKey(a.TrackLink));

                    // Union drops releases that equal one another, so a release is queued for
                    // index deletion once.
                    removedAlbumReleases.Union(removedSingleReleases).ToList().ForEach(allRemovedReleases.Add);
                    releases.ForEach(allReleases.Add);

                    _logger.Info("Setting releases for {0}", app.Name);
                    // SetReleases gets albums and singles together, so one call covers both types
                    // for the application.
                    _releasesManager.SetReleases(releases.Where(r => r != null).ToList(),
                        app);
                }
                catch (Exception ex)
                {
                    // Both data logs share one Error flag and message, so a failure in any
                    // application marks both, and the last failing application's message wins.
                    spotifyAlbumReleaseDataTask.Error = spotifySingleReleaseDataTask.Error = true;
                    spotifyAlbumReleaseDataTask.ErrorMessage = spotifySingleReleaseDataTask.ErrorMessage = ex.Message;
                    _logger.Error("Could not get and set releases for market {0}. Exception: {1}", app.Name, ex.ToString());
                }
            }, null);

            _logger.Info("Begin indexing");
            // Deletions run before indexing and cover the removed releases of all applications
            // together.
            if (allRemovedReleases.Any())
            {
                _logger.Debug("Removing releases from index: " + string.Join(",", allRemovedReleases.Select(r => r.ID)));
                await _searchManager.DeleteReleasesFromIndexAsync(allRemovedReleases.ToList());
            }

            // These need to be added with synced metadata
            if (allReleases.Any())
            {
                _logger.Debug("Indexing releases: " + string.Join(",", allReleases.Select(r => r.ID)));
                await _searchManager.IndexReleasesAsync(allReleases.ToList());
            }

            // The purge runs even when no releases were found or every application failed, since
            // the loop swallows per-application exceptions.
            await _cdnCacheManager.PurgeReleaseEndpointsAsync();

            _logger.Info("Done with UpdateNewReleases");

            // Rows counts distinct Spotify links across all applications, so an album present in
            // two markets' playlists counts once; for example three album releases where two share
            // a link give 2.
            spotifyAlbumReleaseDataTask.Rows = allReleases.Where(a => a.ReleaseType == ReleaseType.Album)
                .DistinctBy(r => r.SpotifyLinkUri).Count();
            spotifySingleReleaseDataTask.Rows = allReleases.Where(a => a.ReleaseType == ReleaseType.Single)
                .DistinctBy(r => r.SpotifyLinkUri).Count();
            spotifyAlbumReleaseDataTask.Finished = spotifySingleReleaseDataTask.Finished = DateTimeOffset.UtcNow;
            taskInfo.DataLogs.Add(spotifyAlbumReleaseDataTask);
            taskInfo.DataLogs.Add(spotifySingleReleaseDataTask);

            return taskInfo;
        }

        /// <summary>
        /// Returns an unordered bag; Release.Index, not bag order, carries the playlist position.
        /// </summary>
        private async Task<ConcurrentBag<Release>> GetReleasesAsync(Application app, string spotifyUri,
            ReleaseType releaseType = ReleaseType.Album)
        {
            var releases = new ConcurrentBag<Release>();

            // An empty or whitespace setting means no playlist for this type, giving an empty
            // result rather than an error.
            if (string.IsNullOrWhiteSpace(spotifyUri))
                return releases;

            var playlistLink = new SpotifyLink(spotifyUri, false);

            // The field filter limits the response to the track, album, artist and image fields
            // read below.
            var spotifyTracks = await _spotifyWebApi.GetAllPlaylistTracksByIdAsync(
                playlistLink.ExtractPlaylistID(), "items.track(name,album.uri,album.name,album.available_markets,artists.name,artists.uri,album.id,album.images(height,width,url),uri),total", null);

            // A null result is logged and treated like an empty playlist, which makes all stored
            // releases of this type look removed to the caller.
            if (spotifyTracks == null)
            {
                _logger.Warn("Could not get tracks for playlist {0}", spotifyUri);
                return releases;
            }

            // Entries without a track object are dropped before any track fields are dereferenced.
            spotifyTracks = spotifyTracks.Where(t => t != null && t.track != null).ToList();

            // Keeps one track per album, the first one encountered, so an album with several
            // tracks in the playlist yields a single release.
            var validTracks = spotifyTracks.DistinctBy(t => t.track.album.uri).ToList();

            if (spotifyTracks.Any())
            {
                var allExtendedTracks = new ConcurrentBag<ExtendedTrack>();

                try
                {
                    // Tracks go in batches of 50; an exception in any batch stops the remaining
                    // batches, and releases are still built, just without audio features for the
                    // missing tracks.
                    foreach (var batch in validTracks.Batch(50))
                    {
                        var tracks = await _playlistGenerationManager.GetExtendedTracksAsync(batch.Select(t =>
                            new Track
                            {
                                SpotifyLink = new SpotifyLink(t.track.uri, false)
                            }).ToList());

                        if (null != tracks && tracks.Any())
                        {
                            foreach (var track in tracks)
                            {
                                allExtendedTracks.Add(track);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, "Could not get ExtendedTrack, exception: {0}");
                }

                // The index paired with each track by ItemIndex becomes Release.Index, which keeps
                // playlist order even though releases are added concurrently.
                await validTracks.ItemIndex().ForEachAsync(5, async trackIndex =>
                {
                    var track = trackIndex.Item;

                    try
                    {
                        var album = track.track.album;
                        var albumAvailability = album.available_markets;
                        // First throws if a track has no artists; the catch below logs it and
                        // skips only that release.
                        var artistName = track.track.artists.First().name; // In this situation, the first artist should always be the right one
                        var artistUri = track.track.artists.First().uri;

                        // A failed image save does not stop the release; it is stored with
                        // whatever filename the helper returned, possibly null.
                        var albumImageFilename = await TrySaveImageAsync(album);

                        var release = new Release
                        {
                            AlbumLink = new SpotifyLink(album.uri, false),
                            TrackLink = new SpotifyLink(track.track.uri, false),
                            ArtistName = artistName,
                            ArtistUri = artistUri,
                            AlbumName = album.name,
                            TrackName = track.track.name,
                            Availability = albumAvailability,
                            ReleaseType = releaseType,
                            ApplicationID = app.ID,
                            ImageFilename = albumImageFilename,
                            Index = trackIndex.Index
                        };

                        // Each release scans all extended tracks and matches by SpotifyLink
                        // equality; without a match Energy, Hotness, Danceability and Tempo keep
                        // their defaults.
                        var extendedTrack = allExtendedTracks.FirstOrDefault(t => t.SpotifyLinks.Contains(new SpotifyLink(track.track.uri, false)));
                        if (null != extendedTrack)
                        {
                            release.Energy = extendedTrack.Energy;
                            release.Hotness = extendedTrack.Hotness;
                            release.Danceability = extendedTrack.Danceability;
                            release.Tempo = extendedTrack.Tempo;
                        }

                        releases.Add(release);
                    }
                    catch (Exception ex)
                    {
                        _logger.Error("Failed to update release for {0}. Exception: {1}", track.track.name, ex);
                    }
                }, null);
            }

            return releases;
        }

        private async Task<string> TrySaveImageAsync(Album album)
        {
            // Get largest image
            var albumImage = album.images.OrderByDescending(i => i.width).FirstOrDefault();
            // An album with an empty image list gets no image file.
            if (null == albumImage)
                return null;

            var imageUrl = albumImage.url;
            string filename = null;

            try
            {
                // The cache is keyed by album id, so every release from the same album reuses one
                // stored image.
                var cacheKey = "SpotifyReleaseAlbumImage:" + album.id;

                filename = _distributedCacheHandler.Get(cacheKey) as string;
                if (null == filename)
                {
                    // The name is built from the album id alone, for example id "abc" gives
                    // "album-abc.jpeg".
                    filename = "album-" + album.id + ".jpeg";

                    _logger.Info("Getting image for album {0}", album.id);

                    var httpClient = GetDefaultHttpClient();
                    var response = await httpClient.GetAsync(imageUrl);
                    var responseStream = await response.Content.ReadAsStreamAsync();

                    // The image is decoded and re-encoded as JPEG whatever format the download
                    // used.
                    using (var image = Image.FromStream(responseStream))
                    using (var output = new MemoryStream())
                    {
                        image.Save(output, ImageFormat.Jpeg);

                        _logger.Info("Saving image to Amazon for album {0}", album.id);

                        await _imageFactory.SaveImageAsync(filename, output);
                    }

                    // The cache entry is written only after a successful save, so a failed
                    // download is retried on the next run; it expires five days later by local
                    // time.
                    _distributedCacheHandler.Put(cacheKey, filename, DateTime.Now.AddDays(5.0));
                }

                return filename;
            }
            catch (Exception ex)
            {
                // Errors are logged and not rethrown so one bad image cannot stop release
                // creation.
                _logger.Error("Could not get image for {0}. Exception: {1}", album.name, ex.ToString());
            }

            return filename;
        }

        /// <summary>
        /// Each call builds a new client whose CachingHandler keeps HTTP responses in the
        /// distributed caching store before reaching the plain handler.
        /// </summary>
        private HttpClient GetDefaultHttpClient()
        {
            return new HttpClient(new CachingHandler(_distributedCachingStore)
            {
                InnerHandler = new HttpClientHandler()
            });
        }
    }
}
