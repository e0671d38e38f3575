/*
 * Manages editorial playlists. Writes go through the factory, then drop the cached copies and
 * update the application's last-modified date. Reads check the distributed cache first and fill it
 * from the factory on a miss. Artist and tag lookups gather cached entries first, fetch only the
 * misses from the factory in one batch, and cache each result, even an empty one. Playlist
 * attributes live in a Redis hash per Spotify URI, which LoadAttributesAsync and
 * SaveAttributesAsync read and write field by field as text. List cache keys combine the
 * application, the active flag and the lightweight flag, so invalidation has to enumerate every
 * combination.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading.Tasks;
using StackExchange.Redis;
using Sony.Norraro.Contracts.Entities;
using Sony.Norraro.Contracts.Entities.Genre;
using Sony.Norraro.Core.LastModified;
using Sony.Norraro.DistributedCaching;
using Sony.Norraro.Contracts.Definitions;
using Sony.Norraro.Utility.Extensions;
using MoreLinq;

namespace Sony.Norraro.Core.EditorialPlaylists
{
    /// <summary>
    /// Holds only readonly references and no mutable fields, so instances share state only through
    /// the distributed cache, the factory's store and Redis.
    /// </summary>
    public class EditorialPlaylistManager
    {
        private readonly IEditorialPlaylistFactory _factory;
        private readonly DistributedCacheHandler _cacheHandler;
        private readonly LastModifiedManager _lastModifiedManager;
        /// <summary>
        /// Used directly, outside the cache handler, for the per-URI attribute hashes.
        /// </summary>
        private readonly IDatabase _redisDatabase;

        public EditorialPlaylistManager(IEditorialPlaylistFactory factory, DistributedCacheHandler cacheHandler,
            LastModifiedManager lastModifiedManager, IDatabase redisDatabase)
        {
            _factory = factory;
            _cacheHandler = cacheHandler;
            _lastModifiedManager = lastModifiedManager;
            _redisDatabase = redisDatabase;
        }

        /// <summary>
        /// An ID of 0 marks a new playlist. The instance returned by AddEditorialPlaylist replaces
        /// the argument, so cache clearing, the date update and the return value all use the
        /// factory's instance. Updates keep the passed instance.
        /// </summary>
        public async Task<EditorialPlaylist> SaveEditorialPlaylistAsync(EditorialPlaylist playlist)
        {
            if (playlist.ID == 0)
            {
                playlist = _factory.AddEditorialPlaylist(playlist);
            }
            else
            {
                _factory.UpdateEditorialPlaylist(playlist);
            }

            // Clearing after the write means the next read reloads from the factory instead of
            // returning the copy cached before the change.
            await ClearCacheAsync(playlist);

            // For new and modified editorial playlists last changed date for both cms and player needs to be updated
            await _lastModifiedManager.SetLastModifyDateAsync(playlist.ApplicationID, EntityType.EditorialPlaylist);

            return playlist;
        }

        /// <summary>
        /// With clearCache false, cached single and list entries stay as they are until a later
        /// ClearCacheAsync or ClearCache call, but the last-modified date is still updated.
        /// </summary>
        public async Task<EditorialPlaylist> UpdateSpotifyFieldsAsync(EditorialPlaylist playlist, bool clearCache = true)
        {
            _factory.UpdatePlaylistImportFields(playlist);

            if (clearCache)
            {
                await ClearCacheAsync(playlist);
            }

            // For imported editorial playlists last changed date for both cms and player needs to be updated
            await _lastModifiedManager.SetLastModifyDateAsync(playlist.ApplicationID, EntityType.EditorialPlaylist);

            return playlist;
        }

        public async Task<EditorialPlaylist> SetEditorialPlaylistContentAsync(EditorialPlaylist playlist, IEnumerable<GenreMatch> genres)
        {
            // A null genres argument skips the genre write, yet the cache is still cleared and the
            // date still updated.
            if (genres != null)
            {
                await _factory.SetEditorialPlaylistGenresAsync(playlist, genres.ToList());
            }

            await ClearCacheAsync(playlist);

            // For new and modified editorial playlists last changed date for both cms and player needs to be updated
            await _lastModifiedManager.SetLastModifyDateAsync(playlist.ApplicationID, EntityType.EditorialPlaylist);

            return playlist;
        }

        public async Task DeleteEditorialPlaylistAsync(EditorialPlaylist playlist)
        {
            // Unlike the save paths, the date is updated here before the cache is cleared.
            await _factory.DeleteEditorialPlaylistAsync(playlist);

            await _lastModifiedManager.SetLastModifyDateAsync(playlist.ApplicationID, EntityType.EditorialPlaylist);

            await ClearCacheAsync(playlist);
        }

        /// <summary>
        /// A cache hit is returned as is. On a miss, whatever the factory returns is put in the
        /// cache without a null check.
        /// </summary>
        public async Task<EditorialPlaylist> GetEditorialPlaylistAsync(int editorialPlayListId)
        {
            var cacheKey = GetCacheKeySingleEditorialPlaylist(editorialPlayListId);
            var result = (EditorialPlaylist)_cacheHandler.Get(cacheKey);

            if (result != null)
            {
                return result;
            }

            result = await _factory.GetEditorialPlaylistAsync(editorialPlayListId);

            _cacheHandler.Put(cacheKey, result);

            return result;
        }

        /// <summary>
        /// Same cache path as GetEditorialPlaylistsAsync, with lightWeight forced to true, so it
        /// uses its own cache entries.
        /// </summary>
        public async Task<List<EditorialPlaylist>> GetLightweightEditorialPlaylistsAsync(Application application = null, bool onlyActive = false)
        {
            return  await GetEditorialPlaylistsAsync(application, onlyActive, true);
        }

        /// <summary>
        /// Each combination of application (or null), onlyActive and lightWeight has its own cache
        /// entry. Only a null from GetList counts as a miss; any non-null list is returned, even an
        /// empty one.
        /// </summary>
        public async Task<List<EditorialPlaylist>> GetEditorialPlaylistsAsync(Application application = null, bool onlyActive = false, bool lightWeight = false)
        {
            var cacheKey = GetCacheKeyEditorialPlaylists(application, onlyActive, lightWeight);
            var result = _cacheHandler.GetList<EditorialPlaylist>(cacheKey);
            if (result != null)
            {
                return result;
            }

            result = await _factory.GetEditorialPlaylistsAsync(application, onlyActive, lightWeight);
            // A copy made by ToList is cached, while the caller receives the factory's own list.
            _cacheHandler.PutList(cacheKey, result.ToList());
            return result;
        }

        /// <summary>
        /// Goes straight to the factory with no caching, unlike the application-based overload.
        /// </summary>
        public async Task<List<EditorialPlaylist>> GetEditorialPlaylistsAsync(List<string> playlistUris)
        {
            return await _factory.GetEditorialPlaylistsAsync(playlistUris);
        }

        /// <summary>
        /// Also uncached: every call reaches the factory.
        /// </summary>
        public async Task<List<EditorialPlaylist>> GetEditorialPlaylistsByIdAsync(List<string> playlistIds)
        {
            return await _factory.GetEditorialPlaylistsByIdAsync(playlistIds);
        }

        /// <summary>
        /// Uses the cached full list for the application (neither active-only nor lightweight) and
        /// returns the first playlist whose SpotifyLink compares equal with ==. Returns null when
        /// none matches.
        /// </summary>
        public async Task<EditorialPlaylist> GetEditorialPlaylistAsync(Application application, SpotifyLink spotifyLink)
        {
            var result = await GetEditorialPlaylistsAsync(application);
            return result.FirstOrDefault(p => p.SpotifyLink == spotifyLink);
        }

        /// <summary>
        /// Drops the single-playlist entry and every list entry for this application and for the
        /// null application. Artist and tag caches are not touched here; they expire only after
        /// their 4 hour and 1 day lifetimes.
        /// </summary>
        public async Task ClearCacheAsync(EditorialPlaylist playlist)
        {
            _cacheHandler.Remove(GetCacheKeySingleEditorialPlaylist(playlist.ID));
            ClearCache(playlist.ApplicationID);
        }

        /// <summary>
        /// Clears cache of editorial playlist objects with application id, link for application and null cache objects.
        /// </summary>
        /// <param name="applicationId">the application id of entity to clear</param>
        public void ClearCache(int applicationId)
        {
            // Only the ID is set, because the list key builder reads nothing else from the
            // application.
            var application = new Application() { ID = applicationId };

            List<string> cacheKeys = new List<string>();

            // The entries cached by calls made without an application have their own keys, so they
            // are listed here next to this application's keys.
            List<Application> appsToClear = new List<Application>() { null, application };

            // 2 applications × 2 onlyActive × 2 lightWeight gives 8 keys. For application 5,
            // onlyActive true and lightWeight false, the key ends in ":135--True-False".
            foreach (var app in appsToClear)
            {
                foreach (var onlyActive in new[] { true, false })
                {
                    foreach (var lightWeight in new[] { true, false })
                    {
                        cacheKeys.Add(GetCacheKeyEditorialPlaylists(app, onlyActive, lightWeight));
                    }
                }
            }

            //parallel remve cache
            Parallel.ForEach(cacheKeys, key => { _cacheHandler.Remove(key); });
        }

        /// <summary>
        /// For ID 42 the key is "EditorialPlaylist-1.2-", then the type's full name, then ":13:42".
        /// </summary>
        private string GetCacheKeySingleEditorialPlaylist(int editorialPlayListID)
        {
            return "EditorialPlaylist-1.2-" + typeof(EditorialPlaylist) + ":13:" + editorialPlayListID;
        }

        /// <summary>
        /// No separator follows ":13", so the application ID or "null" is appended directly.
        /// bool.ToString yields "True" or "False".
        /// </summary>
        private string GetCacheKeyEditorialPlaylists(Application application, bool onlyActive, bool lightWeight)
        {
            return "EditorialPlaylists-2.0-" + typeof(EditorialPlaylist) + ":13" +
                   (application != null ? application.ID.ToString() : "null") + "--" + onlyActive.ToString() + "-" + lightWeight.ToString();
        }

        /// <summary>
        /// Uncached pass-through to the factory.
        /// </summary>
        public async Task<List<EditorialPlaylist>> GetEditorialPlaylistsAsync(string spotifyUsername, int applicationId)
        {
            return await _factory.GetEditorialPlaylistsAsync(spotifyUsername, applicationId);
        }

        /// <summary>
        /// Returns artists keyed by SpotifyLinkUri. Hits are found through keys built from
        /// SpotifyLink.Uri, and the miss check compares against SpotifyLinkUri.
        /// </summary>
        public async Task<Dictionary<string, List<SimilarArtistMatch>>> GetArtistsAsync(List<EditorialPlaylist> playlists)
        {
            var allPlaylistArtists = GetCachedArtistsForPlaylist(playlists);

            var notCachedPlaylists = playlists.Where(p => !allPlaylistArtists.ContainsKey(p.SpotifyLinkUri)).ToList();
            if (notCachedPlaylists.Any())
            {
                // Playlist IDs are extracted from the links and deduplicated, so one factory call
                // covers all misses even when several playlists share a link.
                var spotifyPlaylistIds = notCachedPlaylists.Select(p => p.SpotifyLink.ExtractPlaylistID()).Distinct().ToList();

                var artists = await _factory.GetArtistsAsync(spotifyPlaylistIds);

                foreach (var playlist in notCachedPlaylists)
                {
                    var id = playlist.SpotifyLink.ExtractPlaylistID();
                    var uri = playlist.SpotifyLinkUri;

                    var playlistArtists = new List<SimilarArtistMatch>();
                    // A playlist the factory returned nothing for gets an empty list. That empty
                    // list is cached too, so for 4 hours it counts as a hit and is not fetched
                    // again.
                    if (artists.ContainsKey(id))
                    {
                        playlistArtists = artists[id];
                    }

                    //cache
                    string cacheKey = BuildArtistsCacheKey(playlist);
                    // The expiry is computed from local time, DateTime.Now.
                    _cacheHandler.Put(cacheKey, playlistArtists, DateTime.Now.AddHours(4));
                    // The indexer overwrites instead of throwing, so duplicate playlists in the
                    // input simply replace each other's entry.
                    allPlaylistArtists[uri] = playlistArtists;
                }
            }

            return allPlaylistArtists;
        }

        /// <summary>
        /// Reads all artist keys in one batched Get. Cached values that are not a
        /// List&lt;SimilarArtistMatch&gt; are ignored and so count as misses. TryAdd keeps the
        /// first entry for duplicate URIs.
        /// </summary>
        private Dictionary<string, List<SimilarArtistMatch>> GetCachedArtistsForPlaylist(List<EditorialPlaylist> playlists)
        {
            ConcurrentDictionary<string, List<SimilarArtistMatch>> allPlaylistArtists = new ConcurrentDictionary<string, List<SimilarArtistMatch>>();

            var cacheKeys = playlists.Select(BuildArtistsCacheKey);
            var cachedEdLists = _cacheHandler.Get(cacheKeys);
            foreach (var playlist in playlists)
            {
                string edKey = BuildArtistsCacheKey(playlist);
                if (cachedEdLists.ContainsKey(edKey))
                {
                    if (cachedEdLists[edKey] is List<SimilarArtistMatch> artists)
                    {
                        allPlaylistArtists.TryAdd(playlist.SpotifyLinkUri, artists);
                    }
                }
            }

            return allPlaylistArtists.ToDictionary(k => k.Key, v => v.Value);
        }

        /// <summary>
        /// Keyed by link URI only, so playlists that share a link share one artists entry.
        /// </summary>
        private string BuildArtistsCacheKey(EditorialPlaylist playlist)
        {
            return $"EP-Artists-2.0:{playlist.SpotifyLink.Uri}";
        }

        /// <summary>
        /// Only the first playlist per SpotifyLink is kept, so another playlist with the same link
        /// but a different ID gets no entry in the result, which is keyed by playlist ID.
        /// </summary>
        public async Task<Dictionary<int, List<GenreMatch>>> GetTagsAsync(IEnumerable<EditorialPlaylist> playlists)
        {
            var distinctPlaylists = playlists.DistinctBy(p => p.SpotifyLink).ToList();
            var allPlaylistTags = GetCachedTagsForPlaylist(distinctPlaylists);

            var notCachedPlaylists = distinctPlaylists.Where(p => !allPlaylistTags.ContainsKey(p.ID)).ToList();
            if (notCachedPlaylists.Any())
            {
                // One factory call covers every playlist whose tags were not cached.
                var tags = await _factory.GetPlaylistGenresAsync(notCachedPlaylists);

                foreach (var playlist in notCachedPlaylists)
                {
                    var id = playlist.ID;

                    var playlistTags = new List<GenreMatch>();
                    if (tags.ContainsKey(id))
                    {
                        playlistTags = tags[id];
                    }

                    //cache
                    string cacheKey = BuildTagsCacheKey(playlist);
                    // Cached for one day from local time, even when the list is empty, so
                    // playlists without tags are not fetched again until then.
                    _cacheHandler.PutList(cacheKey, playlistTags, DateTime.Now.AddDays(1));
                    // Add throws on an existing key. The IDs here come only from playlists not
                    // already found in the cache.
                    allPlaylistTags.Add(id, playlistTags);
                }

            }

            return allPlaylistTags;
        }

        /// <summary>
        /// Unlike the artists path, each key is read with a separate GetList call. The calls run in
        /// parallel, which is why results go into a ConcurrentDictionary.
        /// </summary>
        private Dictionary<int, List<GenreMatch>> GetCachedTagsForPlaylist(IEnumerable<EditorialPlaylist> playlists)
        {
            ConcurrentDictionary<int, List<GenreMatch>> allPlaylistTags = new ConcurrentDictionary<int, List<GenreMatch>>();

            Parallel.ForEach(playlists, playlist =>
            {
                string cacheKey = BuildTagsCacheKey(playlist);
                var playlistTags = _cacheHandler.GetList<GenreMatch>(cacheKey);
                if (playlistTags != null)
                {
                    allPlaylistTags.TryAdd(playlist.ID, playlistTags);
                }

            });

            return allPlaylistTags.ToDictionary(k => k.Key, v => v.Value);
        }

        /// <summary>
        /// Like the artists key, this depends only on the link URI, so tag entries are shared per
        /// link, not per playlist ID.
        /// </summary>
        private string BuildTagsCacheKey(EditorialPlaylist playlist)
        {
            return $"EditorialPlaylistTags-1.1:{playlist.SpotifyLink.Uri}";
        }

        public async Task<List<ExtendedEditorialPlaylist>> GetPlaylistAttributesAsync(IEnumerable<EditorialPlaylist> playlists)
        {
            // Reuses the input when it is already a list, so the sequence is not enumerated twice.
            var editorialPlaylists = playlists as IList<EditorialPlaylist> ?? playlists.ToList();
            var uris = editorialPlaylists.Select(p => p.SpotifyLinkUri).Distinct();

            var playlistAttributes = await GetPlaylistAttributesAsync(uris);

            var extendedPlaylists = new List<ExtendedEditorialPlaylist>();
            foreach (var editorialPlaylist in editorialPlaylists)
            {
                EditorialPlaylistAttributes attributes = null;
                // The lookup uses SpotifyLink.Uri while the dictionary was filled from
                // SpotifyLinkUri. When nothing is found, Attributes stays null.
                playlistAttributes.TryGetValue(editorialPlaylist.SpotifyLink.Uri, out attributes);
                extendedPlaylists.Add(new ExtendedEditorialPlaylist { EditorialPlaylist = editorialPlaylist, Attributes = attributes });
            }

            return extendedPlaylists;
        }

        /// <summary>
        /// Deduplicates the URIs and loads each one through LoadAttributesAsync via ForEachAsync.
        /// Results go into a ConcurrentDictionary because the callbacks may run concurrently.
        /// </summary>
        public async Task<Dictionary<string, EditorialPlaylistAttributes>> GetPlaylistAttributesAsync(IEnumerable<string> playlistsUris)
        {
            var distinctUris = playlistsUris.Select(p => p).Distinct();

            var allAttributes = new ConcurrentDictionary<string, EditorialPlaylistAttributes>();

            await distinctUris.ForEachAsync(50, async uri =>
                {
                    var attribute = await LoadAttributesAsync(uri);
                    allAttributes.TryAdd(uri, attribute);
                }
            );

            return allAttributes.ToDictionary(k => k.Key, v => v.Value);
        }

        /// <summary>
        /// Builds an attributes object from the Redis hash for the URI. Missing fields and values
        /// that fail to parse stay null, and fields not named below are ignored.
        /// </summary>
        public async Task<EditorialPlaylistAttributes> LoadAttributesAsync(string spotifyUri)
        {
            var attributes = new EditorialPlaylistAttributes(spotifyUri);

            // The key is built the same way as in SaveAttributesAsync, so both methods address the
            // same hash.
            var key = "PlaylistAttribute:" + attributes.SpotifyUri;
            var hash = await _redisDatabase.HashGetAllAsync(key);

            // Redis returns an empty array for a missing key, so an unknown URI yields a fresh
            // object with no values set.
            if (hash == null || !hash.Any())
            {
                return new EditorialPlaylistAttributes(spotifyUri);

            }

            // Each RedisValue is converted to a string implicitly when passed to the TryGet
            // helpers or assigned to CountryCode.
            var attributeHash = hash.ToDictionary(k => k.Name, v => v.Value);

            if (attributeHash.ContainsKey("followers"))
                attributes.Followers = TryGetLong(attributeHash["followers"]);

            if (attributeHash.ContainsKey("lastFollowers"))
                attributes.LastFollowers = TryGetLong(attributeHash["lastFollowers"]);

            if (attributeHash.ContainsKey("followers7"))
                attributes.FollowerChange7 = TryGetLong(attributeHash["followers7"]);

            if (attributeHash.ContainsKey("followers15"))
                attributes.FollowerChange15 = TryGetLong(attributeHash["followers15"]);

            if (attributeHash.ContainsKey("followers30"))
                attributes.FollowerChange30 = TryGetLong(attributeHash["followers30"]);

            if (attributeHash.ContainsKey("trackCount"))
                attributes.TrackCount = TryGetLong(attributeHash["trackCount"]);

            if (attributeHash.ContainsKey("trackDuration"))
                attributes.TrackDuration = TryGetLong(attributeHash["trackDuration"]);

            if (attributeHash.ContainsKey("tracksAddedWeek"))
                attributes.TracksAddedThisWeek = TryGetLong(attributeHash["tracksAddedWeek"]);

            if (attributeHash.ContainsKey("tracksAddedToday"))
                attributes.TracksAddedToday = TryGetLong(attributeHash["tracksAddedToday"]);

            // SaveAttributesAsync writes this field in round-trip "O" format, which TryGetDatetime
            // parses back.
            if (attributeHash.ContainsKey("changed"))
                attributes.Changed = TryGetDatetime(attributeHash["changed"]);

            // Doubles are written with ToString() and read with double.TryParse, both under the
            // current culture.
            if (attributeHash.ContainsKey("energy"))
                attributes.Energy = TryGetDouble(attributeHash["energy"]);

            if (attributeHash.ContainsKey("hotness"))
                attributes.Hotness = TryGetDouble(attributeHash["hotness"]);

            if (attributeHash.ContainsKey("tempo"))
                attributes.Tempo = TryGetDouble(attributeHash["tempo"]);

            if (attributeHash.ContainsKey("popularity"))
                attributes.Popularity = TryGetDouble(attributeHash["popularity"]);

            if (attributeHash.ContainsKey("sonyPercentage"))
                attributes.SonyPercentage = TryGetDouble(attributeHash["sonyPercentage"]);

            // Copied as text without any parsing.
            if (attributeHash.ContainsKey("countryCode"))
                attributes.CountryCode = attributeHash["countryCode"];

            return attributes;
        }

        private string GetString(byte[] p)
        {
            return (System.Text.Encoding.UTF8.GetString(p));
        }

        /// <summary>
        /// Returns null for input that is not a whole number. For example, "12" gives 12 and "12x"
        /// gives null.
        /// </summary>
        private long? TryGetLong(string possibleLong)
        {
            if (long.TryParse(possibleLong, out long result))
                return result;

            return null;
        }

        /// <summary>
        /// Writes only the properties that have values. HashSetAsync adds or overwrites just those
        /// fields, so a property that is now null leaves any previously stored value in the hash.
        /// </summary>
        public async Task SaveAttributesAsync(EditorialPlaylistAttributes attributes)
        {
            var key = "PlaylistAttribute:" + attributes.SpotifyUri;

            var toStore = new List<HashEntry>();

            if (attributes.Followers.HasValue)
                toStore.Add(new HashEntry("followers", GetBytes(attributes.Followers.ToString())));

            if (attributes.LastFollowers.HasValue)
                toStore.Add(new HashEntry("lastFollowers", GetBytes(attributes.LastFollowers.ToString())));

            if (attributes.FollowerChange7.HasValue)
                toStore.Add(new HashEntry("followers7", GetBytes(attributes.FollowerChange7.ToString())));

            if (attributes.FollowerChange15.HasValue)
                toStore.Add(new HashEntry("followers15", GetBytes(attributes.FollowerChange15.ToString())));

            if (attributes.FollowerChange30.HasValue)
                toStore.Add(new HashEntry("followers30", GetBytes(attributes.FollowerChange30.ToString())));

            // The round-trip format keeps the offset or UTC marker, which TryGetDatetime needs to
            // adjust to UTC.
            if (attributes.Changed.HasValue)
                toStore.Add(new HashEntry("changed", GetBytes(attributes.Changed.Value.ToString("O"))));

            if (attributes.TrackCount.HasValue)
                toStore.Add(new HashEntry("trackCount", GetBytes(attributes.TrackCount.ToString())));

            if (attributes.TrackDuration.HasValue)
                toStore.Add(new HashEntry("trackDuration", GetBytes(attributes.TrackDuration.ToString())));

            if (attributes.TracksAddedThisWeek.HasValue)
                toStore.Add(new HashEntry("tracksAddedWeek", GetBytes(attributes.TracksAddedThisWeek.ToString())));

            if (attributes.TracksAddedToday.HasValue)
                toStore.Add(new HashEntry("tracksAddedToday", GetBytes(attributes.TracksAddedToday.ToString())));

            if (attributes.Energy.HasValue)
                toStore.Add(new HashEntry("energy", GetBytes(attributes.Energy.ToString())));

            if (attributes.Hotness.HasValue)
                toStore.Add(new HashEntry("hotness", GetBytes(attributes.Hotness.ToString())));

            if (attributes.Tempo.HasValue)
                toStore.Add(new HashEntry("tempo", GetBytes(attributes.Tempo.ToString())));

            if (attributes.Popularity.HasValue)
                toStore.Add(new HashEntry("popularity", GetBytes(attributes.Popularity.ToString())));

            if (attributes.SonyPercentage.HasValue)
                toStore.Add(new HashEntry("sonyPercentage", GetBytes(attributes.SonyPercentage.ToString())));

            if (attributes.CountryCode != null)
                toStore.Add(new HashEntry("countryCode", GetBytes(attributes.CountryCode)));

            // All fields go out in one HashSetAsync call on the same key that LoadAttributesAsync
            // reads.
            await _redisDatabase.HashSetAsync(key, toStore.ToArray());
        }

        private byte[] GetBytes(string s)
        {
            return System.Text.Encoding.Default.GetBytes(s);
        }
        private double? TryGetDouble(string dbl)
        {
            if (double.TryParse(dbl, out double result))
                return result;

            return null;
        }

        /// <summary>
        /// With AdjustToUniversal, a string carrying an offset or a "Z" suffix comes back converted
        /// to UTC. Unparseable text gives null.
        /// </summary>
        private DateTime? TryGetDatetime(string dateTimeString)
        {
            {
                if (DateTime.TryParse(dateTimeString, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AdjustToUniversal, out DateTime result))
                    return result;

                return null;
            }
        }

        /// <summary>
        /// Uncached pass-through to the factory.
        /// </summary>
        public async Task<Dictionary<string, string>> GetUniqueSonySpotifyPlaylistsAsync()
        {
            return await _factory.GetUniqueSonySpotifyPlaylistsAsync();
        }
    }
}
