/*
 * Collects the public Spotify playlists owned by each buzz artist's Spotify account and registers
 * them for tracking. ExecuteAsync takes the artists' non-blank usernames. GetOwnSpotifyPlaylists
 * fetches each user's public playlists through the web API and keeps only the ones that user owns.
 * BuildSpotifyPlaylist turns each kept item into a tracking reference that saves its tracklist,
 * and all references go to the playlist manager in one call. The returned task log carries no data
 * logs.
 */
using NLog;
using Sony.Norraro.Contracts.Entities;
using Sony.Norraro.Core.Buzz;
using Sony.Norraro.Playlists.Spotify;
using Sony.Norraro.Playlists.Spotify.Model;
using Sony.Norraro.SpotifyWebAPI;
using Sony.Norraro.SpotifyWebAPI.Model;
using Sony.Norraro.Utility.Extensions;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Sony.Norraro.Tasks.Tasks.Spotify
{
    public class ImportBuzzArtistPlaylists : IScheduledTask
    {
        private readonly BuzzArtistManager _buzzArtistManager;
        private readonly SpotifyWebApi _spotifyWebApi;
        private readonly SpotifyPlaylistManager _spotifyPlaylistManager;

        private readonly Logger _logger;

        public ImportBuzzArtistPlaylists(BuzzArtistManager buzzArtistManager, SpotifyWebApi spotifyWebApi, SpotifyPlaylistManager spotifyPlaylistManager)
        {
            _buzzArtistManager = buzzArtistManager;
            _spotifyWebApi = spotifyWebApi;
            _spotifyPlaylistManager = spotifyPlaylistManager;

            _logger = LogManager.GetLogger("ImportBuzzArtistPlaylists");
        }
        public async Task<ScheduledTaskLog> ExecuteAsync(Guid scheduledTaskLogId)
        {
            _logger.Debug("Begin ImportBuzzArtistPlaylists.");

            ScheduledTaskLog taskLog = new ScheduledTaskLog();


            var artists = _buzzArtistManager.GetBuzzArtists();
            _logger.Debug("Importing for {0} artists.", artists.Count);
            // Distinct is case-sensitive, so "Artist" and "artist" both stay here; they only
            // collapse later, as dictionary keys.
            var uniqueSpotifyUsers = artists.Select(a => a.ArtistSpotifyUserName).Where(a => !string.IsNullOrWhiteSpace(a)).Distinct();


            var ownPlaylists = await GetOwnSpotifyPlaylists(uniqueSpotifyUsers);



            // Flattens every user's owned playlists into one list; users whose fetch failed or
            // found nothing have no entry and add nothing.
            var playlists =
                ownPlaylists.Values.SelectMany(p => p)
                .Select(BuildSpotifyPlaylist)
                    .ToList();
            _logger.Debug(string.Format("Adding {0} playlists", playlists.Count));
            await _spotifyPlaylistManager.AddSpotifyPlaylistsForTrackingAsync(playlists);




            _logger.Debug("Done with ImportBuzzArtistPlaylists.");

            return taskLog;
        }

        /// <summary>
        /// Reads owner.id with no null check; items coming from GetOwnSpotifyPlaylists already
        /// passed a filter that dereferenced it.
        /// </summary>
        public SpotifyPlaylistTrackingReference BuildSpotifyPlaylist(PlaylistItem playlistItem)
        {
            return new SpotifyPlaylistTrackingReference
            {
                PlaylistId = playlistItem.id,
                Name = playlistItem.name,
                User = playlistItem.owner.id,
                SaveTracklist = true,
            };
        }

        private async Task<IDictionary<string, List<PlaylistItem>>> GetOwnSpotifyPlaylists(IEnumerable<string> uniqueSpotifyUsers)
        {
            // A concurrent dictionary, since the per-user callbacks handed to ForEachAsync with a
            // limit argument of 5 may write to it at the same time.
            var playlists = new ConcurrentDictionary<string, List<PlaylistItem>>();
            await uniqueSpotifyUsers.ForEachAsync(5, async spotifyUser =>
            {
                try
                {
                    _logger.Debug("Begin GetPublicPlaylists for user: {0}", spotifyUser);
                    // The field filter asks only for id, name, owner id and total, the fields read
                    // below.
                    var pp = await _spotifyWebApi.GetAllPublicPlaylistsAsync(spotifyUser, "items(id,name,owner.id),total");
                    if (pp != null && pp.Any())
                    {
                        Console.WriteLine("Found {0} playlists for {1}", pp.Count, spotifyUser);
                        // Keeps only playlists whose owner matches the user, ignoring case, so
                        // playlists by other owners are dropped.
                        var ownPlaylists = pp.Where(p => p.owner.id.Equals(spotifyUser, StringComparison.InvariantCultureIgnoreCase)).ToList();
                        _logger.Debug("Found {0} own playlists for {1}", ownPlaylists.Count, spotifyUser);

                        // Keyed by lowercase name, so with users "Artist" and "artist" only the
                        // first to finish is stored, and TryAdd silently drops the other.
                        playlists.TryAdd(spotifyUser.ToLowerInvariant(), ownPlaylists);
                    }
                }
                catch (Exception e)
                {

                    // A failure for one user is logged and swallowed, so the remaining users are
                    // still imported.
                    _logger.Error(e, "Could not get playlist for user {0}", spotifyUser);
                }
            });

            return playlists;

        }
    }
}
