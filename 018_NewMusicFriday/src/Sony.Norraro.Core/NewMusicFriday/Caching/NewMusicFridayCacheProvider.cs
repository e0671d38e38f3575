/*
 * Wraps DistributedCacheHandler to store and read two kinds of entries: one playlist id to market
 * map under a fixed key, and per playlist and date track lists under keys built by
 * BuildPlaylistCacheKey. Reads cast the stored object with as, so a missing entry or one of
 * another type comes back as null, which callers treat as a cache miss.
 */
using Sony.Norraro.DistributedCaching;
using Sony.Norraro.NewMusicFriday.Caching.Models;
using System;
using System.Collections.Generic;

namespace Sony.Norraro.NewMusicFriday.Caching
{
    public class NewMusicFridayCacheProvider
    {
        private readonly DistributedCacheHandler _cacheHandler;
        public NewMusicFridayCacheProvider(DistributedCacheHandler cacheHandler)
        {
            _cacheHandler = cacheHandler;
        }

        public void SetPlaylistReferences(IDictionary<string, string> playlistReferences)
        {
            _cacheHandler.Put(NewMusicFridayCacheKeys.PlaylistReferences, playlistReferences);
        }

        public IDictionary<string, string> GetPlaylistReferences()
        {
            return _cacheHandler.Get(NewMusicFridayCacheKeys.PlaylistReferences) as IDictionary<string, string>;
        }

        public void SetPlaylistCollection(string playlistId, DateTime date, List<NewMusicFridayPlaylistTrackCacheModel> playlistContent)
        {
            _cacheHandler.Put(BuildPlaylistCacheKey(playlistId, date), playlistContent);
        }

        public List<NewMusicFridayPlaylistTrackCacheModel> GetPlaylistCollection(string playlistId, DateTime date)
        {
            return _cacheHandler.Get(BuildPlaylistCacheKey(playlistId, date)) as List<NewMusicFridayPlaylistTrackCacheModel>;
        }

        /// <summary>
        /// Format the key for the playlist + date
        /// </summary>
        private string BuildPlaylistCacheKey(string playlistId, DateTime date)
        {
            // The date is joined through its default string form, so the key includes the time of
            // day and follows the current culture; the same Friday passed with two different times
            // yields two separate entries, and ClearCache must be given the same value used when
            // setting.
            return string.Join(":", "NMF_playlistTracklist", playlistId, date);
        }

        public void ClearCache(string playlistPlaylistId, DateTime date)
        {
            _cacheHandler.Remove(BuildPlaylistCacheKey(playlistPlaylistId, date));
        }
    }
}
