/*
 * Imports the public Spotify playlists of configured import users as inactive editorial playlists.
 * The task first loads each application's lightweight existing playlists into a dictionary keyed
 * by application ID. It then fetches playlists once per distinct normalized username, and finally
 * walks every import user. For each user it keeps playlists the user owns that are not named
 * "starred" and not ignored, and saves those whose link is not yet stored for that user's
 * application. The number saved becomes the Rows of the single data log returned in the task log.
 */
using Sony.Norraro.Contracts.Abstractions;
using Sony.Norraro.Contracts.Definitions;
using Sony.Norraro.Core.EditorialPlaylists;
using Sony.Norraro.ErrorLogging;
using Sony.Norraro.Playlists;
using Sony.Norraro.SpotifyWebAPI;
using Sony.Norraro.SpotifyWebAPI.Model;
using Sony.Norraro.Utility.Extensions;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MoreLinq;
using Sony.Norraro.Contracts.Entities;

namespace Sony.Norraro.Tasks.Tasks.Spotify
{
    public class ImportPlaylists : IScheduledTask
    {
        readonly EditorialPlaylistManager _editorialPlaylistManager;
        readonly EditorialPlaylistImportManager _importManager;
        readonly SpotifyWebApi _spotifyWebApi;
        readonly IApplicationInstanceManager _applicationInstanceManager;
        private readonly IgnoredPlaylistsManager _ignoredPlaylistsManager;
        private readonly NLog.Logger _logger;

        public ImportPlaylists(EditorialPlaylistManager editorialPlaylistManager,
            EditorialPlaylistImportManager importManager,
            SpotifyWebApi spotifyWebApi,
            IApplicationInstanceManager applicationInstanceManager, IgnoredPlaylistsManager ignoredPlaylistsManager)
        {
            _editorialPlaylistManager = editorialPlaylistManager;
            _importManager = importManager;
            _spotifyWebApi = spotifyWebApi;
            _applicationInstanceManager = applicationInstanceManager;
            _ignoredPlaylistsManager = ignoredPlaylistsManager;
            
            
            _logger = NLog.LogManager.GetLogger("ImportPlaylists");
        }

        public async Task<ScheduledTaskLog> ExecuteAsync(Guid scheduledTaskLogId)
        {
            return await ImportSonyPlaylistsAsync(scheduledTaskLogId);
        }

        private async Task<ScheduledTaskLog> ImportSonyPlaylistsAsync(Guid scheduledTaskLogId)
        {
            var taskInfo = new ScheduledTaskLog();
            var dataLog = new ScheduledTaskDataLog("SpotifyNorraroPlaylistImport", DateTimeOffset.UtcNow, scheduledTaskLogId);

            _logger.Debug("Begin importing playlist from Spotify-users");

            var importUsers = _importManager.GetEditorialPlaylistImportUsers().ToList();
            // Keyed by application ID; it is filled completely before any import starts, so later
            // lookups see every application's playlists as they were at the start of the run.
            var existingPlaylists = new ConcurrentDictionary<int, List<EditorialPlaylist>>();

            foreach (var app in _applicationInstanceManager.GetApplications())
            {
                var existing =
                    await _editorialPlaylistManager.GetLightweightEditorialPlaylistsAsync(app);
                
                // TryAdd keeps the first list if an application ID repeats.
                existingPlaylists.TryAdd(app.ID, existing);
            }

            // Keys are trimmed, lowercased usernames; users whose fetch threw or returned null
            // have no entry.
            var spotifyPlaylistsResponses = await GetSpotifyPlaylistsAsync(importUsers);

            var importedPlaylists = await SavePlaylistsAsync(importUsers, spotifyPlaylistsResponses, existingPlaylists);

            _logger.Debug("End importing playlist from Spotify-users");

            dataLog.Rows = importedPlaylists;
            dataLog.Finished = DateTimeOffset.UtcNow;
            taskInfo.DataLogs.Add(dataLog);
            return taskInfo;
        }

        private async Task<int> SavePlaylistsAsync(List<EditorialPlaylistImportUser> importUsers,
            IDictionary<string, List<PlaylistItem>> spotifyPlaylistsResponses,
            ConcurrentDictionary<int, List<EditorialPlaylist>> existingPlaylists)
        {
            var ignoredPlaylists = await _ignoredPlaylistsManager.GetIgnoredPlaylistsAsync(MusicService.Spotify);
            // Matched below against each playlist's uri, so it holds ignored playlist URIs for
            // Spotify.
            var ignoredPlaylistsUris = Enumerable.ToHashSet(ignoredPlaylists.Select(p => p.PlaylistId).Distinct());
            
            var importedPlaylists = 0;
            // Each user runs inside its own try/catch, so one user's failure is logged and the
            // remaining users still import.
            await importUsers.ForEachAsync(5, async user =>
            {
                try
                {
                    // Must match the key built in GetSpotifyPlaylistsAsync or the lookup below
                    // misses.
                    var uniqueSpotifyUser = user.Username.Trim().ToLowerInvariant();


                    var spotifyUser = user.Username;
                    // The prefix test is case-sensitive and runs on the untrimmed name, e.g.
                    // "spotify:user:abc" becomes "abc", which then matches an owner id "ABC"
                    // case-insensitively.
                    if (spotifyUser.StartsWith("spotify:user:"))
                    {
                        spotifyUser = spotifyUser.Replace("spotify:user:", string.Empty);
                    }

                    if (!spotifyPlaylistsResponses.TryGetValue(uniqueSpotifyUser,
                        out var spotifyPlaylists))
                    {
                        _logger.Debug("No playlist response for user: " + spotifyUser + " ");
                        return;
                    }

                    _logger.Debug("Importing from user: " + spotifyUser);

                    _logger.Debug($"User has {spotifyPlaylists.Count} public playlists");

                    // Drops unnamed playlists, any "starred" playlist regardless of case, and
                    // playlists owned by someone else, since public lists can include followed
                    // ones.
                    var ownSpotifyPlaylists = spotifyPlaylists
                        .Where(i => i.name != null && !i.name.Equals("starred", StringComparison.InvariantCultureIgnoreCase))
                        .Where(p => p.owner.id.Equals(spotifyUser, StringComparison.InvariantCultureIgnoreCase))
                        .ToList();

                    _logger.Debug($"User has {ownSpotifyPlaylists.Count} own playlists");


                    foreach (var playlist in ownSpotifyPlaylists.Where(p => !ignoredPlaylistsUris.Contains(p.uri)))
                    {
                        // The link is rebuilt from the playlist id in "spotify:playlist:" form and
                        // compared against stored links.
                        var spotifyLink = new SpotifyLink("spotify:playlist:" + playlist.id);

                        // A user whose application had no entry loaded at the start imports
                        // nothing; otherwise only playlists whose link is absent from that
                        // application's list are saved.
                        if (existingPlaylists.ContainsKey(user.ApplicationID) && !existingPlaylists[user.ApplicationID].Any(p => p.SpotifyLink == spotifyLink))
                        {
                            // Saved as inactive, so imported playlists are not live until enabled
                            // elsewhere.
                            var importedPlaylist = new EditorialPlaylist
                            {
                                ApplicationID = user.ApplicationID,
                                Name = playlist.name,                                
                                SpotifyLink = spotifyLink, Active = false
                            };

                            _logger.Debug("Importing playlist: " + spotifyLink.Uri);

                            await _editorialPlaylistManager.SaveEditorialPlaylistAsync(importedPlaylist);
                            importedPlaylists++;

                        }
                    }
                }
                catch (Exception e)
                {
                    _logger.Error(e);
                    ErrorLoggingManager.Instance.LogError(e);
                }
            });
            return importedPlaylists;
        }

        private async Task<IDictionary<string, List<PlaylistItem>>> GetSpotifyPlaylistsAsync(
            List<EditorialPlaylistImportUser> importUsers)
        {
            var spotifyPlaylistsResponses = new ConcurrentDictionary<string, List<PlaylistItem>>();

            // Distinct means users in several applications with the same username share one API
            // fetch.
            await importUsers
                .Select(u => u.Username.Trim().ToLowerInvariant()).Distinct()
                .ForEachAsync(5, async uniqueSpotifyUser =>
                {
                    _logger.Debug("Getting public playlists for {0}", uniqueSpotifyUser);
                    try
                    {
                        // The fields argument limits the response to item id, name, owner id and
                        // the total.
                        var playlists = await _spotifyWebApi.GetAllPublicPlaylistsAsync(uniqueSpotifyUser, 
                            "items(id,name,owner.id)," +
                            "total");
                        // A null result leaves no entry, which SavePlaylistsAsync reports as "No
                        // playlist response".
                        if (playlists != null)
                        {
                            spotifyPlaylistsResponses.TryAdd(uniqueSpotifyUser, playlists);
                        }
                    }
                    catch (Exception e)
                    {
                        // Failures here are only written to this logger and leave the user without
                        // an entry.
                        _logger.Error(e, "Could not get public playlists for {0}", uniqueSpotifyUser);
                    }

                });
            return spotifyPlaylistsResponses;
        }

    }
}
