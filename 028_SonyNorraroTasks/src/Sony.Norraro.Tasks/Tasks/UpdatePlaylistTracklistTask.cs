/*
 * Refreshes the stored tracklists of Spotify playlists chosen in the database, fetching each
 * playlist's current tracks from the Spotify Web API. ExecuteAsync loads the playlist list and the
 * per-playlist history modes, then passes each playlist to one shared ForEachAsync body. That body
 * saves a daily history snapshot when the mode rules allow it. Only when the tracklist differs
 * from the stored one does it also store new artists, albums and tracks, replace the tracklist and
 * update the playlist's summary row. _updateRunData is shared by all playlists in a run, so each
 * artist, album or track ID is sent to the store once per task instance.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using MoreLinq;
using MySql.Data.MySqlClient;
using NLog;
using Sony.Norraro.Contracts.Definitions;
using Sony.Norraro.Contracts.Entities;
using Sony.Norraro.Database;
using Sony.Norraro.ErrorLogging;
using Sony.Norraro.Playlists.Models;
using Sony.Norraro.Playlists.Spotify;
using Sony.Norraro.Playlists.Spotify.Model.History;
using Sony.Norraro.SpotifyWebAPI;
using Sony.Norraro.SpotifyWebAPI.Model;
using Sony.Norraro.Tasks.Helpers;
using Sony.Norraro.Tasks.Tasks;
using Sony.Norraro.Utility.Extensions;

namespace Sony.Norraro.Tasks.Tasks
{
    public class UpdatePlaylistTracklistTask : IScheduledTask
    {
        private readonly SpotifyWebApi _spotifyWebApi;
        private readonly UpdatePlaylistsHelper _updatePlaylistsHelper;
        private readonly SpotifyPlaylistManager _spotifyPlaylistManager;
        private readonly SpotifyPlaylistHistoricTrackListManager _historicTrackListManager;
        private readonly Logger _logger;
        /// <summary>
        /// Holds the artist, album and track IDs already stored by this task instance, so later
        /// playlists in the same run skip them.
        /// </summary>
        private readonly PlaylistUpdateTempData _updateRunData = new PlaylistUpdateTempData();
        /// <summary>
        /// Buzz category IDs whose playlists get history snapshots when their mode is
        /// AccordingToBuzz. A concurrent collection is used because the per-playlist body reads it.
        /// </summary>
        private readonly ConcurrentBag<int> _saveHistoryForBuzzCategories = new ConcurrentBag<int>
        {
            1,
            5,
            7
        };

        public UpdatePlaylistTracklistTask(SpotifyWebApi spotifyWebApi, UpdatePlaylistsHelper updatePlaylistsHelper, SpotifyPlaylistManager spotifyPlaylistManager,
            SpotifyPlaylistHistoricTrackListManager historicTrackListManager)
        {
            _spotifyWebApi = spotifyWebApi;
            _updatePlaylistsHelper = updatePlaylistsHelper;
            _spotifyPlaylistManager = spotifyPlaylistManager;
            _historicTrackListManager = historicTrackListManager;
            _logger = LogManager.GetLogger(nameof(UpdatePlaylistTracklistTask));
        }

        public async Task<ScheduledTaskLog> ExecuteAsync(Guid scheduledTaskLogId)
        {
            var spotifyPlaylists = await GetPlaylistForTracklistUpdateAsync();
            // Raises the per-endpoint HTTP connection cap to 60 so many Spotify and database calls
            // can be open together.
            ServicePointManager.DefaultConnectionLimit = 60;
            var playlistHistoryModes = await GetPlaylistHistoryModesAsync();
            var totalPlaylists = spotifyPlaylists.Count;
            // ItemIndex pairs each playlist with its position, which is used only for progress
            // logging. Each dictionary entry maps a playlist URI to the user passed to
            // SetEarliestAddedDateAsync.
            await spotifyPlaylists.ItemIndex().ForEachAsync(30, async playlistItemIndex =>
            {
                var link = new SpotifyLink(playlistItemIndex.Item.Key, false);
                string playlistId = link.ExtractPlaylistID();
                string user = playlistItemIndex.Item.Value;
                try
                {
                    _logger.Info($"{playlistId}. Playlist {playlistItemIndex.Index} of {totalPlaylists}.");
                    _logger.Info($"{playlistId}. Getting tracks.");
                    // The stored tracklist is requested before awaiting the Spotify fetch, so both
                    // run together. It is awaited only once the playlist is known to exist.
                    var existingTracksTask = _spotifyPlaylistManager.GetTrackListAsync(playlistId);
                    var tracklistTask = GetSpotifyPlaylistTrackList(playlistId);
                    var spotifyTracks = await tracklistTask;
                    if (spotifyTracks != null)
                    {
                        var playlist = _spotifyPlaylistManager.GetPlaylistById(playlistId);
                        if (playlist != null)
                        {
                            // Tracks without an ID are dropped before ItemIndex. The index passed
                            // to BuildSpotifyPlaylistTrack is therefore the position among the
                            // kept tracks: with items A, (no ID), B, track B gets index 1.
                            var currentPlaylistTracks = spotifyTracks.Where(t => !string.IsNullOrWhiteSpace(t.track.id)).ItemIndex()
                                .Select(t => _updatePlaylistsHelper.BuildSpotifyPlaylistTrack(t.Item, t.Index))
                                .ToList();
                            _logger.Debug($"Getting existing tracklist for {playlistId}");
                            var existingTracks = await existingTracksTask;
                            // Earliest added dates are merged from the stored tracks before the
                            // history snapshot and the change check, so both see the final dates.
                            await _updatePlaylistsHelper.SetEarliestAddedDateAsync(currentPlaylistTracks, existingTracks, playlistId, user);
                            // History is saved even when the tracklist has not changed.
                            await SaveTracklistHistory(playlistHistoryModes, playlist, currentPlaylistTracks);

                            if (_updatePlaylistsHelper.IsTrackListChanged(existingTracks, currentPlaylistTracks))
                            {
                                // Artists, albums and tracks must exist in the store before
                                // SetSpotifyTrackList saves the tracklist that refers to them.
                                await AddTracksWithRelatedDataAsync(currentPlaylistTracks);
                                _logger.Info($"Saving {currentPlaylistTracks.Count} tracks for playlist {playlistId}");
                                await _spotifyPlaylistManager.SetSpotifyTrackList(playlistId, currentPlaylistTracks);
                                _logger.Info("Done saving {0} tracks for playlist {1}", currentPlaylistTracks.Count, playlistId);

                                var latestTrack = _updatePlaylistsHelper.CalculateTrackLatestAdded(currentPlaylistTracks);
                                // Only the track summary fields are set. Duration is the sum of
                                // all track durations, and UpdateDate uses UTC.
                                var updateSpotifyPlaylist = new SpotifyPlaylist()
                                {
                                    PlaylistUri = $"spotify:playlist:{playlistId}",
                                    PlaylistId = playlistId,
                                    TrackCount = currentPlaylistTracks.Count,
                                    Duration = currentPlaylistTracks.Sum(t => t.Track.Duration),
                                    TrackLatestAdded = latestTrack,
                                    UpdateDate = DateTime.UtcNow
                                };
                                _spotifyPlaylistManager.UpdatePlaylistTracksInfo(updateSpotifyPlaylist);
                                _logger.Info($"{playlistId}. Done saving playlist {playlistId}");
                            }
                        }
                        else
                        {
                            _logger.Warn($"{playlistId}. Playlist not defined in new format.");
                        }
                    }
                    else
                    {
                        _logger.Warn($"Could not get tracklist for {playlistId}");
                    }
                }
                catch (Exception e)
                {
                    // Logging failures are swallowed as well, so an error in one playlist never
                    // stops the remaining playlists.
                    try
                    {
                        _logger.Error(e, "Could not load playlist: {0}. Exception: {1}", link, e);
                        ErrorLoggingManager.Instance.LogError(e);
                    }
                    catch (Exception)
                    {
                    }
                }
            });

            return null;
        }

        private async Task SaveTracklistHistory(IDictionary<string, TracklistHistorySaveMode> playlistHistoryModes, SpotifyPlaylist existingPlaylist, List<UpdatePlaylistTrack> playlistTracks)
        {
            // Playlists with no custom mode get the enum's default (zero) value, which
            // ShouldSaveTracklistHistory then maps like any explicit mode.
            TracklistHistorySaveMode playlistSaveMode = playlistHistoryModes.GetValueOrDefault(existingPlaylist.PlaylistId);

            if (ShouldSaveTracklistHistory(existingPlaylist.PlaylistId, existingPlaylist.BuzzCategoryId, playlistSaveMode))
            {
                // The date is taken in UTC so the snapshot date matches the once-per-day check
                // below.
                DateTime today = DateTime.UtcNow.Date;

                var availableHistoricTrackListDates = await _historicTrackListManager.GetAvailableHistoricTrackListDatesAsync(existingPlaylist.PlaylistId, today);

                // At most one snapshot per playlist per UTC day. Later runs on the same day find
                // today's date and skip the save.
                if (!availableHistoricTrackListDates.Any(d => d.Key.Date == today))
                {
                    await _historicTrackListManager.AddSpotifyTrackListHistory(existingPlaylist.PlaylistId, playlistTracks, today);
                }
            }
        }

        /// <summary>
        /// Returns playlist URI to user for playlists that are not removed, not on the Spotify
        /// ignore list, have SaveTracklist set and are in buzz category 1 or 5.
        /// </summary>
        private async Task<Dictionary<string, string>> GetPlaylistForTracklistUpdateAsync()
        {
            var uris = new Dictionary<string, string>();
            using (var conn = DatabaseHandler.GetOpenConnection())
            {
                using (var cmd = conn.CreateCommand())
                {
                    // The LEFT JOIN with "ip.playlistId IS NULL" keeps only playlists that have no
                    // ignore row for the Spotify music service.
                    var sql = "SELECT PlaylistUri, User FROM tblSpotifyPlaylist AS p LEFT JOIN tblPlaylistIgnoredPlaylist AS ip ON ip.playlistId=p.playlistUri" +
                              " AND ip.musicServiceId=@spotifyMusicServiceId WHERE p.Removed=0 AND ip.playlistId IS NULL " +
                              "AND p.SaveTracklist = 1 AND p.buzzCategoryId IN ({0})";
                    // Fills the IN list with the literal text "1, 5".
                    sql = string.Format(sql, $"{1}, {5}");
                    cmd.CommandText = sql;
                    cmd.Parameters.AddWithValue("@spotifyMusicServiceId", MusicService.Spotify);
                    using (var sqlReader = await cmd.ExecuteReaderAsync())
                    {
                        while (await sqlReader.ReadAsync())
                        {
                            // Dictionary.Add throws if the query returns the same PlaylistUri
                            // twice.
                            uris.Add(sqlReader.GetString(0), sqlReader.GetString(1));
                        }
                    }
                }
            }

            return uris;
        }

        private async Task AddTracksWithRelatedDataAsync(List<UpdatePlaylistTrack> playlistTracks)
        {
            _logger.Debug($"{nameof(AddTracksWithRelatedDataAsync)} for {playlistTracks.Count} tracks");
            // Artists come from every track, without blank IDs and with duplicates removed by ID.
            // Only those not yet recorded in _updateRunData are sent to the store.
            var artists = playlistTracks.SelectMany(t => t.Track.Artists)
                .Where(a => !string.IsNullOrWhiteSpace(a.Id)).DistinctBy(a => a.Id).ToList();
            var artistToUpdate = artists.Where(a => !_updateRunData.AddedArtists.ContainsKey(a.Id)).ToList();
            await _spotifyPlaylistManager.AddSpotifyArtistsAsync(artistToUpdate);

            // IDs are recorded only after the store call returns. If the call throws, these
            // artists are not marked and are retried with the next playlist that contains them.
            artistToUpdate.ForEach(a =>
            {
                _updateRunData.AddedArtists.TryAdd(a.Id, 0);
            });

            var albums = playlistTracks.Select(t => t.Track.Album).Where(a => !string.IsNullOrWhiteSpace(a.Id)).DistinctBy(a => a.Id).ToList();
            var albumsToUpdate = albums.Where(a => !_updateRunData.AddedAlbums.ContainsKey(a.Id)).ToList();
            await _spotifyPlaylistManager.AddSpotifyAlbumsAsync(albumsToUpdate);

            albumsToUpdate.ForEach(t =>
            {
                _updateRunData.AddedAlbums.TryAdd(t.Id, 0);
            });

            // Tracks are filtered only against the run cache, not by distinct ID within this
            // playlist.
            var tracksToUpdate = playlistTracks.Select(pt => pt.Track).Where(t => !_updateRunData.AddedTracks.ContainsKey(t.Id)).ToList();
            await _spotifyPlaylistManager.AddSpotifyTracksWithConnectionsAsync(tracksToUpdate);

            tracksToUpdate.ForEach(t =>
            {
                _updateRunData.AddedTracks.TryAdd(t.Id, 0);
            });
        }

        private async Task<IEnumerable<PlaylistTrackItem>> GetSpotifyPlaylistTrackList(string playlistId)
        {
            // The field filter limits the response to the playlist and track attributes the task
            // uses.
            var playlist = await _spotifyWebApi.GetPlaylistByIdAsync(playlistId,
                "uri,name,description,public,images.url,tracks.total,tracks.items.added_at,tracks.items.track(id,track_number,artists.id,artists.name,artists.uri,name,duration_ms,uri,external_ids.isrc,popularity,album(id,name,uri,album_type),album.images(url,height,width),preview_url)");
            if (playlist == null)
            {
                return null;
            }

            var tracks = playlist.Tracks.items;
            // The first response holds at most one page of tracks. Above 100 tracks, the full list
            // is fetched again with the paging call.
            if (playlist.Tracks.total > 100)
            {
                tracks = await _spotifyWebApi.GetAllPlaylistTracksByIdAsync(playlistId,
                    "items.added_at,items.track(id,track_number,artists.id,artists.name,artists.uri,name,duration_ms,uri,external_ids.isrc,popularity,album(id,name,uri,album_type),album.images(url,height,width),preview_url),total");
            }

            // Drops items whose track or URI is null or whose ID is blank. The caller treats a
            // null return, which happens only when the playlist itself is missing, as a failed
            // fetch.
            tracks = tracks.Where(t => t.track?.uri != null && !string.IsNullOrWhiteSpace(t.track.id)).ToArray();
            return tracks;
        }

        private bool ShouldSaveTracklistHistory(string playlistId, int? buzzCategoryId, TracklistHistorySaveMode playlistMode)
        {
            // Always and Never decide directly, AccordingToBuzz defers to the category set, and
            // any other mode value falls through to saving.
            switch (playlistMode)
            {
                case TracklistHistorySaveMode.Always:
                    return true;
                case TracklistHistorySaveMode.Never:
                    return false;
                case TracklistHistorySaveMode.AccordingToBuzz:
                    return ShouldSaveTracklistHistoryForCategory(buzzCategoryId);
            }

            // default save all playlists
            return true;
        }

        private async Task<ConcurrentDictionary<string, TracklistHistorySaveMode>> GetPlaylistHistoryModesAsync()
        {
            // The call to the history manager is synchronous. ToDictionary throws if two custom
            // modes share a PlaylistId.
            return new ConcurrentDictionary<string, TracklistHistorySaveMode>(_historicTrackListManager.GetCustomTracklistHistoryModes()
                .ToDictionary(k => k.PlaylistId, v => v.SaveMode));
        }

        private bool ShouldSaveTracklistHistoryForCategory(int? buzzCategory)
        {
            // A missing category never saves. For example, category 5 returns true and category 2
            // returns false.
            return buzzCategory.HasValue && _saveHistoryForBuzzCategories.Contains(buzzCategory.Value);
        }
    }
}
