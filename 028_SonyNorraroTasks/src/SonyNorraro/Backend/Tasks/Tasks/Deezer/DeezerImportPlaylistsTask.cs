/*
 * Imports Deezer playlists created by tracked users into the local playlist store. User ids come
 * from the editorial import users and from Deezer buzz users, and are then merged. Stored
 * playlists are loaded once into a dictionary keyed by Deezer id. For each user, the playlists the
 * API returns are filtered to the user's own, non-loved-tracks playlists. They are mapped to
 * DeezerPlaylist, compared with the stored copy, and only new or changed ones are saved. Failures
 * for a single user or playlist are logged and the loop moves on.
 */
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using MoreLinq;
using NLog;
using Sony.Norraro.Buzz;
using Sony.Norraro.Contracts.Entities;
using Sony.Norraro.Core.EditorialPlaylists;
using Sony.Norraro.DeezerAPI;
using Sony.Norraro.DeezerAPI.Model;
using Sony.Norraro.ErrorLogging;
using Sony.Norraro.Playlists;
using Sony.Norraro.Playlists.Deezer;
using Sony.Norraro.Utility;
using Sony.Norraro.Utility.Extensions;
using Sony.Norraro.YouTube;

namespace Sony.Norraro.Tasks.Tasks.Deezer
{
    public class DeezerImportPlaylistsTask : IScheduledTask
    {
        private readonly EditorialPlaylistManager _editorialPlaylistManager;
        private readonly EditorialPlaylistImportManager _editorialPlaylistImportManager;
        private readonly DeezerApi _deezerApi;
        private readonly DeezerPlaylistManager _deezerPlaylistManager;
        private readonly EditorialPlaylistManagerNew _editorialPlaylistManagerNew;
        private readonly BuzzAccountManager _buzzAccountManager;
        private Logger _logger;

        public DeezerImportPlaylistsTask(EditorialPlaylistManager editorialPlaylistManager, EditorialPlaylistImportManager editorialPlaylistImportManager, DeezerApi deezerApi, DeezerPlaylistManager deezerPlaylistManager, EditorialPlaylistManagerNew editorialPlaylistManagerNew, BuzzAccountManager buzzAccountManager)
        {
            _editorialPlaylistManager = editorialPlaylistManager;
            _editorialPlaylistImportManager = editorialPlaylistImportManager;
            _deezerApi = deezerApi;
            _deezerPlaylistManager = deezerPlaylistManager;
            _editorialPlaylistManagerNew = editorialPlaylistManagerNew;
            _buzzAccountManager = buzzAccountManager;
            _logger = LogManager.GetLogger(nameof(DeezerImportPlaylistsTask));
        }

        public async Task<ScheduledTaskLog> ExecuteAsync(System.Guid scheduledTaskLogId)
        {
            List<EditorialPlaylistDeezerImportUser> editorialPlaylistImportUsers = _editorialPlaylistImportManager.GetDeezerImportUsers();
            // Buzz usernames are read as Deezer ids, and entries with no converted value are
            // dropped.
            var deezerUserIdsForBuzzUsers = (await _buzzAccountManager.GetBuzzUsersAsync(musicServiceId: (int)Contracts.Definitions.MusicService.Deezer)).Select(d => d.Username.ToLongOrDefault()).FilterNull();
            var allDeezerUserIds = editorialPlaylistImportUsers.Select(u => u.UserId).Union(deezerUserIdsForBuzzUsers).Distinct().ToList();

            _logger.Info($"Begin fetching all playlists for {allDeezerUserIds.Count} users");

            var playlists = _deezerPlaylistManager.GetPlaylists();
            // This is a snapshot taken before any saves and it is never updated during the run.
            // ToDictionary throws if the store holds two playlists with the same DeezerId.
            var existingPlaylistDic = playlists.ToDictionary(k => k.DeezerId, v => v);

            // Users are processed through ForEachAsync with an argument of 5. A failure for one
            // user is caught inside the callback, so it does not stop the others.
            await allDeezerUserIds.ForEachAsync(5, async (long userId) =>
            {
                try
                {
                    var allPlaylists = await _deezerApi.GetAllUsersPlaylistsAsync(userId);
                    _logger.Debug($"Fetching all playlists for {userId}.");
                    // A null result means nothing is saved for this user.
                    if (allPlaylists != null)
                    {
                        // The loved-tracks playlist is excluded. So are playlists whose creator is
                        // a different user, such as ones the user only appears to follow.
                        var userPlaylists = allPlaylists.Where(p => !p.is_loved_track && p.creator.id == userId).ToList();
                        if (userPlaylists.Any())
                        {
                            _logger.Debug($"Found {userPlaylists.Count} playlists for user {userId}.");

                            //filter the list for new or updated items and then add or update
                            var playlistsToSave = userPlaylists.Select(MapDeezerPlaylist).Where(p => ShouldAddOrUpdate(p, existingPlaylistDic));
                            await playlistsToSave.ForEachAsync(5, async (playlist) =>
                            {
                                try
                                {
                                    _logger.Debug($"Saving {playlist.DeezerId}.");
                                    // The save is a synchronous call. An exception here is logged
                                    // for this playlist only, and the remaining playlists
                                    // continue.
                                    _deezerPlaylistManager.AddOrUpdateDeezerPlaylist(playlist);
                                }
                                catch (System.Exception exception)
                                {
                                    _logger.Error(exception, $"Could not save playlist!");
                                }
                            });
                        }
                    }
                }
                catch (System.Exception exception)
                {
                    _logger.Error(exception, $"Could not import playlists for user {userId}!");
                }
            });
            _logger.Info($"Done fetching all playlists for {allDeezerUserIds.Count} deezer users.");
            return null;
        }

        /// <summary>
        /// Returns true when the playlist is not in the snapshot, or when any compared field
        /// differs from the stored copy. For example, a stored title "A" against a fetched title
        /// "B" gives true. The same data on both sides gives false, and the playlist is not saved.
        /// </summary>
        private bool ShouldAddOrUpdate(DeezerPlaylist deezerPlaylist, Dictionary<long,DeezerPlaylist> existingPlaylistDic)
        {
            var addOrUpdate = false;
            if (!existingPlaylistDic.TryGetValue(deezerPlaylist.DeezerId, out var existingPlaylist))
            {
                addOrUpdate = true;
            }
            else
            {
                // MapDeezerPlaylist never sets Description or TrackCount. The fetched side
                // therefore carries their default values, and a stored playlist with other values
                // there will compare as changed.
                var updateRequired = (deezerPlaylist.DeezerId != existingPlaylist.DeezerId ||
                                      deezerPlaylist.Title != existingPlaylist.Title ||
                                      deezerPlaylist.Description != existingPlaylist.Description ||
                                      deezerPlaylist.Rating != existingPlaylist.Rating ||
                                      deezerPlaylist.Link != existingPlaylist.Link ||
                                      deezerPlaylist.Picture != existingPlaylist.Picture ||
                                      deezerPlaylist.CreatorId != existingPlaylist.CreatorId ||
                                      deezerPlaylist.CreatorName != existingPlaylist.CreatorName ||
                                      deezerPlaylist.Duration != existingPlaylist.Duration ||
                                      deezerPlaylist.TrackCount != existingPlaylist.TrackCount);
                if (updateRequired)
                {
                    addOrUpdate = true;
                }
            }
            return addOrUpdate;
        }

        /// <summary>
        /// Copies the API fields into the storage entity. The creator's id and name are flattened
        /// from the nested creator object, so a playlist with no creator would throw here and land
        /// in the per-user catch.
        /// </summary>
        private DeezerPlaylist MapDeezerPlaylist(UserDeezerPlaylist playlist)
        {
            return new DeezerPlaylist()
            {
                DeezerId = playlist.id,
                CreatorId = playlist.creator.id,
                CreatorName = playlist.creator.name,
                Duration = playlist.duration,
                Link = playlist.link,
                Picture = playlist.picture,
                Rating = playlist.rating,
                Title = playlist.title
            };
        }
    }
}
