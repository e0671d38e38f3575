/*
 * Serves Best of the Week data by putting a cache in front of the factory. Tracklists and playlist
 * references are first looked up in the cache provider. A null result triggers a load through the
 * factory, and the loaded value is written back to the cache. The class also lists stored days
 * straight from MySQL and compares two tracklists to detect a change.
 */
using MySql.Data.MySqlClient;
using Sony.Norraro.AppleMusic.BestOfTheWeek.Caching;
using Sony.Norraro.AppleMusic.BestOfTheWeek.Caching.Models;
using Sony.Norraro.AppleMusic.BestOfTheWeek.Entities;
using Sony.Norraro.Database;
using Sony.Norraro.Utility.Extensions;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Sony.Norraro.AppleMusic.BestOfTheWeek
{
    public class BestOfTheWeekManager
    {
        private readonly BestOfTheWeekFactory _botwFactory;
        private readonly BestOfTheWeekCacheProvider _cacheProvider;

        public BestOfTheWeekManager(BestOfTheWeekFactory botwFactory, BestOfTheWeekCacheProvider cacheProvider)
        {
            _botwFactory = botwFactory;
            _cacheProvider = cacheProvider;
        }

        /// <summary>
        /// Returns each distinct stored track date once, newest first, without going through the
        /// cache.
        /// </summary>
        public async Task<IList<DateTime>> GetAvailableFridays()
        {
            var dates = new List<DateTime>();
            using (var conn = await DatabaseHandler.GetOpenReadOnlyConnectionAsync())
            using (var command = new MySqlCommand("SELECT DISTINCT Date FROM tblAppleMusicBestOfTheWeekPlaylistTrack ORDER BY Date DESC", conn))
            using (var reader = await command.ExecuteReaderAsync())
            {
                while (reader.Read())
                {
                    dates.Add(reader.GetDateTime("Date"));
                }
            }
            return dates;
        }

        /// <summary>
        /// Two lists count as unchanged only if they have equal length and the same song ids in
        /// PlaylistIndex order. The index values themselves are not compared, so the same songs at
        /// indexes 0,1 and 5,6 are equal, while swapping two songs counts as a change.
        /// </summary>
        public bool IsTrackListChanged(IList<AppleMusicBestOfTheWeekPlaylistTrack> existingTracklist, IList<AppleMusicBestOfTheWeekPlaylistTrack> newTracks)
        {
            if (existingTracklist.Count != newTracks.Count)
            {
                return true;
            }

            var existingSongIds = existingTracklist.OrderBy(x => x.PlaylistIndex).Select(x => x.SongId);
            var newSongIds = newTracks.OrderBy(x => x.PlaylistIndex).Select(x => x.SongId);
            return !existingSongIds.SequenceEqual(newSongIds);
        }

        /// <summary>
        /// Fetches each playlist's tracks through the cache-first helper, passing 20 to
        /// ForEachAsync. Each result is stored under its reference in a concurrent dictionary,
        /// which is returned as is.
        /// </summary>
        public async Task<IDictionary<BestOfTheWeekPlaylistReference, List<BestOfTheWeekPlaylistTrackCacheModel>>> GetTracklistsAsync(IEnumerable<BestOfTheWeekPlaylistReference> playlists, DateTime date)
        {
            var playlistCollections = new ConcurrentDictionary<BestOfTheWeekPlaylistReference, List<BestOfTheWeekPlaylistTrackCacheModel>>();
            await playlists.ForEachAsync(20, async playlist =>
            {
                var tracks = await GetPlaylistTracksAsync(playlist, date);
                playlistCollections.TryAdd(playlist, tracks);
            });
            return playlistCollections;
        }

        /// <summary>
        /// Cache-aside lookup: only a null from the cache goes to the database, and whatever the
        /// factory returns is written back before being returned.
        /// </summary>
        private async Task<List<BestOfTheWeekPlaylistTrackCacheModel>> GetPlaylistTracksAsync(BestOfTheWeekPlaylistReference playlist, DateTime date)
        {
            var playlistTracks = _cacheProvider.GetPlaylistCollection(playlist, date);
            if (playlistTracks == null)
            {
                playlistTracks = await _botwFactory.GetPlaylistTracksAsync(playlist, date);
                _cacheProvider.SetPlaylistCollection(playlist, date, playlistTracks);
            }
            return playlistTracks;
        }

        /// <summary>
        /// Runs synchronously and wraps its result in a completed task. On a cache miss, every
        /// playlist row is reduced to its id and storefront, and the list is cached.
        /// </summary>
        public Task<IList<BestOfTheWeekPlaylistReference>> GetPlaylistReferenceCacheItems()
        {
            var playlistReferences = _cacheProvider.GetPlaylistReferences();
            if (playlistReferences == null)
            {
                playlistReferences = _botwFactory.GetPlaylists()
                    .Select(p => new BestOfTheWeekPlaylistReference { PlaylistId = p.PlaylistId, Storefront = p.Storefront })
                    .ToList();
                _cacheProvider.SetPlaylistReferences(playlistReferences);
            }
            return Task.FromResult(playlistReferences);
        }
    }
}
