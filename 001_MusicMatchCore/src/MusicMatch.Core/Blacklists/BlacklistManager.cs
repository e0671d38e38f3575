/*
 * Caches blacklisted artists per application in the distributed cache and answers lookups from
 * those cached lists. A miss for a key loads the list through BlacklistFactory and stores it.
 * Saves and deletes go to the factory first and then evict both the artist's application list and
 * the all-applications list, so the next read reloads fresh data.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Sony.Norraro.Contracts.Entities;
using Sony.Norraro.DistributedCaching;

namespace Sony.Norraro.Core.Blacklists
{
    public class BlacklistManager
    {
        private readonly DistributedCacheHandler _cacheHandler;
        private readonly BlacklistFactory _blacklistFactory;

        public BlacklistManager(DistributedCacheHandler distributedCacheHandler, BlacklistFactory blacklistFactory)
        {
            _cacheHandler = distributedCacheHandler;
            _blacklistFactory = blacklistFactory;
        }

        /// <summary>
        /// Matches by artist name, ignoring case, within the given application's list. The artist
        /// argument must not be null.
        /// </summary>
        public bool IsBlackListed(Application application, Artist artist)
        {
            return GetBlacklistedArtist(application, artist.Name) != null;
        }
        public BlacklistedArtist GetBlacklistedArtist(Application application, string artistName)
        {
            // The first case-insensitive match wins, for example "Abba" matches a stored "ABBA".
            // Returns null when nothing matches.
            return GetBlacklistedArtists(application).FirstOrDefault(ba => string.Equals(ba.ArtistName, artistName, StringComparison.InvariantCultureIgnoreCase));
        }

        public BlacklistedArtist GetBlacklistedArtist(int blacklistArtistID)
        {
            // The search runs over the all-applications list, so an ID is found whatever
            // application it belongs to.
            return GetBlacklistedArtists(null).FirstOrDefault(a=>a.ID == blacklistArtistID);
        }

        public IEnumerable<BlacklistedArtist> GetBlacklistedArtists(Application application)
        {
            var cacheKey = GetBlackListCacheKey(application);
            // The cast requires the cached value to be an IEnumerable of BlacklistedArtist.
            // Anything else stored under this key would throw InvalidCastException.
            var blacklistedArtists = (IEnumerable<BlacklistedArtist>)_cacheHandler.Get(cacheKey);

            if (blacklistedArtists == null)
            {
                blacklistedArtists = _blacklistFactory.GetBlacklistedArtists(application);
                // The list is materialised with ToList before it is stored in the cache.
                _cacheHandler.Put(cacheKey, blacklistedArtists.ToList());
            }
            
            return blacklistedArtists;
        }

        private static string GetBlackListCacheKey(Application application)
        {
            // Application 7 gives "BlacklistedArtists:<full type name>:1:7", and a null
            // application gives the suffix "null". Changing any fixed part of this key makes
            // entries cached under the old key unreachable.
            return $"BlacklistedArtists:{typeof(BlacklistedArtist)}:1:{application?.ID.ToString() ?? "null"}";
        }

        public BlacklistedArtist SaveBlacklistedArtists(BlacklistedArtist artist)
        {
            // An ID of 0 means the artist has not been stored yet, so it is inserted. Any other
            // value updates the existing row.
            if (artist.ID == 0)
            {
                artist = _blacklistFactory.AddBlacklistedArtists(artist);
            } else
            {
                _blacklistFactory.UpdateBlacklistedArtists(artist);
            }

            ClearCache(artist);

            return artist;
        }

        public void DeleteBlacklistedArtists(BlacklistedArtist artist)
        {
            _blacklistFactory.DeleteBlacklistedArtists(artist);

            ClearCache(artist);
        }

        /// <summary>
        /// Both keys are evicted because the artist appears in its own application's list and in
        /// the all-applications list. A temporary Application is built only to produce the same key
        /// text.
        /// </summary>
        private void ClearCache(BlacklistedArtist artist)
        {
            _cacheHandler.Remove(GetBlackListCacheKey(new Application() {ID = artist.ApplicationID}));
            _cacheHandler.Remove(GetBlackListCacheKey(null));
        }
    }
}
