/*
 * Stores and reads Best of the Week playlist data in a distributed cache through one shared
 * DistributedCacheHandler. A fixed key holds the list of playlist references, and each playlist's
 * track list sits under its own key built from playlist id, storefront and date, so set, get and
 * clear must receive the same DateTime to reach one entry. Reads cast with "as", so a miss or a
 * value of another type returns null.
 */
using System.Collections.Generic;
using Sony.Norraro.DistributedCaching;
using Sony.Norraro.AppleMusic.BestOfTheWeek.Caching.Models;
using System;

namespace Sony.Norraro.AppleMusic.BestOfTheWeek.Caching
{
    public class BestOfTheWeekCacheProvider
    {
        private readonly DistributedCacheHandler _cacheHandler;

        public BestOfTheWeekCacheProvider(DistributedCacheHandler cacheHandler)
        {
            _cacheHandler = cacheHandler;
        }

        public void SetPlaylistReferences(IList<BestOfTheWeekPlaylistReference> playlistReferences)
        {
            _cacheHandler.Put(BestOfTheWeekCacheKeys.PlaylistReferences, playlistReferences);
        }

        public IList<BestOfTheWeekPlaylistReference> GetPlaylistReferences()
        {
            return _cacheHandler.Get(BestOfTheWeekCacheKeys.PlaylistReferences) as List<BestOfTheWeekPlaylistReference>;
        }

        public void SetPlaylistCollection(BestOfTheWeekPlaylistReference playlist, DateTime date, List<BestOfTheWeekPlaylistTrackCacheModel> playlistContent)
        {
            string cacheKey = BuildPlaylistCacheKey(playlist, date);
            _cacheHandler.Put(cacheKey, playlistContent);
        }

        public List<BestOfTheWeekPlaylistTrackCacheModel> GetPlaylistCollection(BestOfTheWeekPlaylistReference playlist, DateTime date)
        {
            return _cacheHandler.Get(BuildPlaylistCacheKey(playlist, date)) as List<BestOfTheWeekPlaylistTrackCacheModel>;
        }

        private string BuildPlaylistCacheKey(BestOfTheWeekPlaylistReference playlist, DateTime date)
        {
            // The date enters the key through DateTime's default string conversion, which includes
            // the time of day, so two values on the same day but at different times give different
            // keys.
            return string.Join(":", "BotW_playlistTracklist", playlist.PlaylistId, playlist.Storefront, date);
        }

        public void ClearCache(BestOfTheWeekPlaylistReference playlist, DateTime date)
        {
            string cacheKey = BuildPlaylistCacheKey(playlist, date);
            _cacheHandler.Remove(cacheKey);
        }
    }
}
