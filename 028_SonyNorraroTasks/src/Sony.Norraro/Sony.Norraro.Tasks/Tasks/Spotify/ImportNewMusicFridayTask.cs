/*
 * Imports the tracks of a set of playlists from the Spotify Web API and stores them against a
 * Friday date when a playlist looks freshly rotated. ExecuteAsync gets the playlist list from the
 * factory and passes 10 with a callback to ForEachAsync. For each playlist it fetches all tracks
 * and checks ShouldPlaylistUpdate against the stored rows. On a match it saves artists, albums and
 * tracks, then the Friday rows, album covers, playlist image, cache entry and regular track list,
 * in that order. A shared counter and four concurrent id sets are the only state the callbacks
 * share.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MoreLinq;
using NLog;
using Sony.Norraro.Contracts.Entities;
using Sony.Norraro.NewMusicFriday;
using Sony.Norraro.NewMusicFriday.Caching;
using Sony.Norraro.Playlists.Models;
using Sony.Norraro.Playlists.Spotify;
using Sony.Norraro.Playlists.Spotify.Model;
using Sony.Norraro.SpotifyImages;
using Sony.Norraro.SpotifyWebAPI;
using Sony.Norraro.SpotifyWebAPI.Model;
using Sony.Norraro.Tasks.Helpers;
using Sony.Norraro.Utility.Extensions;

namespace Sony.Norraro.Tasks.Tasks.Spotify
{
    public class ImportNewMusicFridayTask : IScheduledTask
    {
        private readonly SpotifyPlaylistManager _spotifyPlaylistManager;
        private readonly SpotifyWebApi _spotifyWebApi;
        private readonly SpotifyAlbumManager _spotifyAlbumManager;
        private readonly SpotifyImageDownloader _spotifyImageHandler;
        private readonly UpdateAlbumsHelper _updateAlbumsHelper;
        private readonly NewMusicFridayManager _nmfManager;
        private readonly NewMusicFridayFactory _nmfFactory;
        private readonly NewMusicFridayCacheProvider _cacheProvider;
        private readonly UpdatePlaylistsHelper _updatePlaylistsHelper;
        private readonly Logger _logger;
        
        /// <summary>
        /// These four dictionaries serve as sets of ids; the byte value is ignored. They live as
        /// long as the task instance, so an artist, album, track or cover handled for one playlist
        /// is skipped for every later playlist.
        /// </summary>
        private readonly ConcurrentDictionary<string, byte> _addedArtists = new ConcurrentDictionary<string, byte>();
        private readonly ConcurrentDictionary<string, byte> _addedAlbums = new ConcurrentDictionary<string, byte>();
        private readonly ConcurrentDictionary<string, byte> _addedTracks = new ConcurrentDictionary<string, byte>();
        private readonly ConcurrentDictionary<string, byte> _addedAlbumCovers = new ConcurrentDictionary<string, byte>();

        public ImportNewMusicFridayTask(SpotifyPlaylistManager spotifyPlaylistManager,
            SpotifyWebApi spotifyWebApi, SpotifyAlbumManager spotifyAlbumManager,
            SpotifyImageDownloader spotifyImageHandler,
            UpdatePlaylistsHelper updatePlaylistsHelper,
            UpdateAlbumsHelper updateAlbumsHelper,
            NewMusicFridayManager nmfManager,
            NewMusicFridayFactory nmfFactory,
            NewMusicFridayCacheProvider cacheProvider)
        {
            _spotifyPlaylistManager = spotifyPlaylistManager;
            _spotifyWebApi = spotifyWebApi;
            _spotifyAlbumManager = spotifyAlbumManager;
            _spotifyImageHandler = spotifyImageHandler;
            _updatePlaylistsHelper = updatePlaylistsHelper;
            _updateAlbumsHelper = updateAlbumsHelper;
            _nmfManager = nmfManager;
            _nmfFactory = nmfFactory;
            _cacheProvider = cacheProvider;

            _logger = LogManager.GetLogger(nameof(ImportNewMusicFridayTask));
        }

        /// <summary>
        /// Always returns null. Exceptions inside a playlist's callback are logged and swallowed,
        /// so one failing playlist does not stop the rest.
        /// </summary>
        public async Task<ScheduledTaskLog> ExecuteAsync(Guid scheduledTaskLogId)
        {
            var nmfPlaylists = _nmfFactory.GetPlaylists();

            var nmfPlaylistIndex = 0;
            var totalPlaylistCount = nmfPlaylists.Count;

            // Computed once per run and used only to look up stored rows, while the date written
            // to new rows comes from GetLogicalFridayForImport for each playlist.
            var precedingFriday = _nmfManager.GetPrecedingOrCurrentFriday(DateTime.UtcNow);

            await nmfPlaylists.ForEachAsync(10, async nmfPlaylist =>
            {
                try
                {
                    var affectedFriday = _nmfManager.GetLogicalFridayForImport(DateTime.UtcNow);

                    // Interlocked keeps the shared counter consistent across callbacks, so each
                    // playlist logs a distinct number from 1 to the total.
                    _logger.Info($"Getting playlist {Interlocked.Increment(ref nmfPlaylistIndex)} of {totalPlaylistCount}");

                    var playlistResponse = await _spotifyWebApi
                        .GetPlaylistByIdAsync(nmfPlaylist.PlaylistId);

                    // This first request only confirms the playlist has tracks; the full list
                    // comes from the paged call below, with entries lacking a track dropped.
                    if (playlistResponse?.Tracks?.items != null && playlistResponse.Tracks.items.Any())
                    {
                        var fetchedTracks = (await _spotifyWebApi.GetAllPlaylistTracksByIdAsync(nmfPlaylist.PlaylistId))
                            .Where(x => x?.track != null)
                            .ToList();

                        // ItemIndex numbers items after the null filter, so if the second of three
                        // entries has no track, the remaining two get indices 0 and 1.
                        var fetchedNmfTracks = fetchedTracks.ItemIndex()
                            .Select(x => new SpotifyNewMusicFridayPlaylistTrack()
                            {
                                PlaylistId = nmfPlaylist.PlaylistId,
                                TrackId = x.Item.track.id,
                                Date = affectedFriday,
                                Added = x.Item.added_at,
                                PlaylistIndex = x.Index
                            }).ToList();

                        var tracksInDb = _nmfFactory.GetTracksForNewMusicFridayPlaylist(nmfPlaylist.PlaylistId, precedingFriday);

                        if (ShouldPlaylistUpdate(tracksInDb, fetchedNmfTracks, affectedFriday))
                        {
                            _logger.Debug($"Updating {nmfPlaylist.PlaylistId} with {fetchedNmfTracks.Count} tracks");

                            var playlistTracks = fetchedTracks.ItemIndex()
                                .Select(x => _updatePlaylistsHelper.BuildSpotifyPlaylistTrack(x.Item, x.Index))
                                .ToList();

                            // Artists, albums and tracks are stored before the Friday rows are
                            // written, so every TrackId in those rows is already added.
                            await AddTracksWithRelatedDataAsync(playlistTracks);

                            _logger.Debug($"Setting {playlistTracks.Count} tracks for playlist {nmfPlaylist.PlaylistId}");

                            await _nmfFactory.SetPlaylistTracksForFriday(fetchedNmfTracks, nmfPlaylist.PlaylistId, affectedFriday);
                            await AddAlbumCoversAsync(playlistTracks);
                            await UpdatePlaylistImageAsync(playlistResponse);
                            // Reads the rows back from the factory after they were set, so the
                            // cache holds what was just stored.
                            await CacheNewDataAsync(nmfPlaylist.PlaylistId, affectedFriday);
                            await SaveRegularTrackListAsync(nmfPlaylist.PlaylistId, playlistTracks);
                        }
                    }
                    else
                    {
                        _logger.Warn("No available data for NMF import. Playlist: " + nmfPlaylist.PlaylistId);
                    }
                }
                catch (Exception e)
                {
                    _logger.Error(e, "Error while importing data for playlist " + nmfPlaylist?.PlaylistId);
                }
            });

            return null;
        }

        /// <summary>
        /// True only when more than 80% of fetched tracks were added after the day before
        /// affectedFriday and the list differs from the stored one. With 50 tracks the threshold is
        /// 40, so 41 recent tracks are needed. A track with no Added date never counts as recent.
        /// An empty fetched list gives 0 &gt; 0, so it returns false.
        /// </summary>
        private bool ShouldPlaylistUpdate(IList<SpotifyNewMusicFridayPlaylistTrack> tracksInDb, 
            IList<SpotifyNewMusicFridayPlaylistTrack> fetchedNmfTracks,
            DateTime affectedFriday)
        {
            var nmfTrackRotationThresholdPercent = 0.8f; // 80%
            var nmfAdditionRotationThreshold = fetchedNmfTracks.Count * nmfTrackRotationThresholdPercent;

            if (fetchedNmfTracks
                    .Count(x => x.Added != null && x.Added > affectedFriday.AddDays(-1)) > nmfAdditionRotationThreshold &&
                _nmfManager.IsTrackListChanged(fetchedNmfTracks, tracksInDb))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// The existing stored list is read before it is replaced, so SetEarliestAddedDateAsync can
        /// compare new tracks with it; "spotify" is passed as the source name.
        /// </summary>
        private async Task SaveRegularTrackListAsync(string playlistId, List<UpdatePlaylistTrack> tracksToUpdate)
        {
            var playlistTracks = await _spotifyPlaylistManager.GetTrackListAsync(playlistId);
            await _updatePlaylistsHelper.SetEarliestAddedDateAsync(tracksToUpdate, playlistTracks, playlistId, "spotify");

            await _spotifyPlaylistManager.SetSpotifyTrackList(playlistId, tracksToUpdate);
        }

        private async Task CacheNewDataAsync(string playlistId, DateTime date)
        {
            var playlistTrackDemoModels = await _nmfFactory.GetPlaylistTracksAsync(playlistId, date);

            _logger.Debug($"Setting new cache data for {playlistId} with {playlistTrackDemoModels.Count} tracks");

            _cacheProvider
                .SetPlaylistCollection(playlistId, date, playlistTrackDemoModels);
        }

        /// <summary>
        /// Saves cover images only for albums not yet handled by this instance whose stored
        /// SmallImageFilename is null or empty.
        /// </summary>
        private async Task AddAlbumCoversAsync(IEnumerable<UpdatePlaylistTrack> tracks)
        {
            // This ContainsKey check only narrows the list; the TryAdd below decides which caller
            // claims each album.
            var albumsToProcess = tracks.Where(t => !_addedAlbumCovers.ContainsKey(t.Track.Album.Id))
                .Select(t => t.Track.Album.Id)
                .Distinct()
                .ToList();

            var threadSafeAlbumsToProcess = new List<string>();

            albumsToProcess.ForEach(x =>
            {
                // TryAdd returns false when another caller already added the id, so each album id
                // reaches the image step at most once per instance.
                if (_addedAlbumCovers.TryAdd(x, 0))
                {
                    threadSafeAlbumsToProcess.Add(x);
                }
            });
            
            if (threadSafeAlbumsToProcess.Any())
            {
                var updateAlbumsQuery = (await _spotifyAlbumManager.GetAlbumsAsync(threadSafeAlbumsToProcess))
                    .Where(x => String.IsNullOrEmpty(x.SmallImageFilename))
                    .Select(x => x.AlbumId)
                    .ToList();

                if (updateAlbumsQuery.Any())
                {
                    _logger.Debug($"Updating album covers for {updateAlbumsQuery.Count} albums");

                    await _updateAlbumsHelper.SaveSpotifyAlbumImagesAsync(updateAlbumsQuery);
                }
            }
        }

        /// <summary>
        /// Runs three stages, artists, then albums, then tracks, each sending only ids not yet in
        /// its seen set. Ids are recorded only after the add call returns, so a throw leaves them
        /// unrecorded and a later playlist can try them again.
        /// </summary>
        private async Task AddTracksWithRelatedDataAsync(ICollection<UpdatePlaylistTrack> playlistTracks)
        {
            _logger.Debug($"AddTracksWithRelatedDataAsync for {playlistTracks.Count} tracks");

            // Artists
            var distinctArtists = playlistTracks
                .SelectMany(t => t.Track.Artists)
                .Where(a => !string.IsNullOrWhiteSpace(a.Id))
                .DistinctBy(a => a.Id)
                .ToList();

            // Blank ids were dropped and duplicates merged by id above, so each artist id appears
            // here at most once.
            var notAddedArtists = distinctArtists
                .Where(a => !_addedArtists.ContainsKey(a.Id))
                .ToList();

            await _spotifyPlaylistManager.AddSpotifyArtistsAsync(notAddedArtists);

            notAddedArtists.ForEach(a => _addedArtists.TryAdd(a.Id, 0));

            //Albums
            var distinctAlbums = playlistTracks
                .Select(t => t.Track.Album)
                .Where(a => !string.IsNullOrWhiteSpace(a.Id))
                .DistinctBy(a => a.Id)
                .ToList();

            var notAddedAlbums = distinctAlbums
                .Where(a => !_addedAlbums.ContainsKey(a.Id))
                .ToList();

            await _spotifyPlaylistManager.AddSpotifyAlbumsAsync(notAddedAlbums);
            // Fetches full album data from the Web API for only the albums just added and updates
            // each stored album one at a time.
            await UpdateAlbumInfo(notAddedAlbums.Select(x => x.Id).ToList());

            notAddedAlbums.ForEach(t => _addedAlbums.TryAdd(t.Id, 0));

            //Tracks
            var distinctTracks = playlistTracks
                .Select(pt => pt.Track)
                .Where(t => !_addedTracks.ContainsKey(t.Id))
                .ToList();

            // Tracks get no blank-id filter or DistinctBy step, unlike artists and albums; only
            // the seen set narrows them.
            await _spotifyPlaylistManager.AddSpotifyTracksWithConnectionsAsync(distinctTracks);

            distinctTracks.ForEach(t => _addedTracks.TryAdd(t.Id, 0));
        }

        /// <summary>
        /// Stores the playlist's first listed image and writes it to the playlist record only when
        /// the returned value is non-null and differs from the current one. Errors are caught and
        /// logged here, so a failed image step does not skip the cache and track-list steps that
        /// follow it in ExecuteAsync.
        /// </summary>
        private async Task UpdatePlaylistImageAsync(PlaylistResponse playlistResponse)
        {
            try
            {
                string imageUrl = playlistResponse.images?.FirstOrDefault()?.url;

                if (!String.IsNullOrEmpty(imageUrl))
                {
                    var image = await _spotifyImageHandler.StoreLargestPlaylistImageAsync(playlistResponse.id, imageUrl);

                    var playlist = _spotifyPlaylistManager.GetPlaylistById(playlistResponse.id);

                    if (image != null && playlist.Image != image)
                    {
                        _logger.Debug("Updating playlist image for " + playlist.PlaylistId + " with value: " + image);

                        playlist.Image = image;
                        _spotifyPlaylistManager.UpdatePlaylist(playlist);
                    }
                }
            }
            catch (Exception e)
            {
                _logger.Error(e, "Could not save image for playlist " + playlistResponse?.id);
            }
        }

        /// <summary>
        /// Awaits each album update in turn, so a throw stops the remaining albums and passes up to
        /// AddTracksWithRelatedDataAsync, leaving those album ids out of the seen set.
        /// </summary>
        private async Task UpdateAlbumInfo(ICollection<string> albumIds)
        {
            _logger.Debug($"Saving album data for {albumIds.Count} albums");

            var albums = await _spotifyWebApi.GetAllAlbumInfoAsync(albumIds);

            foreach (var album in albums)
            {
                await _spotifyAlbumManager.UpdateAlbumPropertiesAsync(album);
            }
        }
    }
}
