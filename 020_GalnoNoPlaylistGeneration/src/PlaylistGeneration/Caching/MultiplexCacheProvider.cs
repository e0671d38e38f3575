/*
 * Combines two cache layers, a distributed cache and a database-backed cache, behind one
 * ICacheProvider so that callers read and write both through a single object. Writes go to every
 * provider in list order, distributed first and database second. Single-key reads try the
 * providers in that same order and return the first usable hit. When the hit comes from the
 * database layer, the result is copied back into the distributed cache. Batch reads query the
 * distributed cache once for all keys, then ask the database only for the keys still missing and
 * copy those results back as well.
 */
using Sony.Norraro.Contracts.Entities;
using Sony.Norraro.Contracts.Entities.Genre;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Sony.Norraro.Contracts.Definitions;
using Sony.Norraro.PlaylistGeneration.Data;
using Sony.Norraro.Utility.Extensions;

namespace Sony.Norraro.PlaylistGeneration.Caching
{
    /// <summary>
    /// Also implements ICacheProvider, so it can be passed anywhere a single provider is expected.
    /// </summary>
    public class MultiplexCacheProvider : ICacheProvider
    {
        /// <summary>
        /// Holds the lookup order used by every loop below; index 0 is the distributed cache and
        /// index 1 is the database cache, as added in the constructor.
        /// </summary>
        private readonly List<ICacheProvider> _cacheProviders;
        /// <summary>
        /// Write-back target for hits found in a slower layer; it is the same instance as the first
        /// list entry.
        /// </summary>
        private readonly ICacheProvider _fastCacheProvider;
        /// <summary>
        /// Kept with its concrete type so the batch methods can query the database layer directly,
        /// skipping the list loop.
        /// </summary>
        private readonly DbCacheProvider _dbCacheProvider;

        private readonly NLog.Logger _logger;

        public MultiplexCacheProvider(DistributedCacheProvider distributedCacheProvider, DbCacheProvider dbCacheProvider)
        {
            // Insertion order matters: reads stop at the first hit, so the distributed cache is
            // consulted before the database.
            _cacheProviders = new List<ICacheProvider>();
            _cacheProviders.Add(distributedCacheProvider);
            _cacheProviders.Add(dbCacheProvider);

            _fastCacheProvider = distributedCacheProvider;
            _dbCacheProvider = dbCacheProvider;
            _logger = NLog.LogManager.GetLogger("TrackSuggestionManager2");
        }

        /// <summary>
        /// An empty list is treated like a miss, so an empty result in the distributed cache still
        /// falls through to the database. If no provider has entries, the method returns null, not
        /// an empty list.
        /// </summary>
        public List<SimilarArtistMatch> FetchSimilarArtistsFromCache(string artistName)
        {
            foreach (ICacheProvider cacheProvider in _cacheProviders)
            {
                List<SimilarArtistMatch> similarArtists = cacheProvider.FetchSimilarArtistsFromCache(artistName);
                if (similarArtists != null && similarArtists.Any())
                {
                    // Providers are told apart by the string from GetCacheProviderName, not by
                    // reference, so two providers reporting the same name would skip the
                    // write-back.
                    if (cacheProvider.GetCacheProviderName() != _fastCacheProvider.GetCacheProviderName())
                    {
                        _fastCacheProvider.CacheSimilarArtists(new Artist(artistName), similarArtists); //Cache in fastCacheProvider if item was found in other
                    }
                    return similarArtists;
                }
            }
            return null;
        }

        /// <summary>
        /// Stores synchronously in each provider in turn; an exception from the distributed cache
        /// stops the loop before the database write.
        /// </summary>
        public void CacheSimilarArtists(Artist artist, List<SimilarArtistMatch> similarArtists)
        {
            foreach (ICacheProvider cacheProvider in _cacheProviders)
            {
                cacheProvider.CacheSimilarArtists(artist, similarArtists);
            }
        }

        public void CacheArtist(Artist artist)
        {
            foreach (ICacheProvider cacheProvider in _cacheProviders)
            {
                cacheProvider.CacheArtist(artist);
            }
        }

        /// <summary>
        /// The first non-null artist wins. For example, a distributed miss followed by a database
        /// hit returns the database artist and stores it in the distributed cache for the next
        /// call.
        /// </summary>
        public Artist FetchArtistFromCache(string artistName)
        {
            foreach (ICacheProvider cacheProvider in _cacheProviders)
            {
                Artist artist = cacheProvider.FetchArtistFromCache(artistName);
                if (artist != null)
                {
                    if (cacheProvider.GetCacheProviderName() != _fastCacheProvider.GetCacheProviderName())
                    {
                        _fastCacheProvider.CacheArtist(artist); //Cache in fastCacheProvider if item was found in other
                    }
                    return artist;
                }
            }
            return null;
        }

        /// <summary>
        /// The result is the distributed-cache hits followed by the database hits. The distributed
        /// layer is called once for the whole batch instead of once per name.
        /// </summary>
        public async Task<List<Artist>> FetchArtistsFromCacheAsync(List<string> artistNames)
        {
            var artists = new List<Artist>();
            var fastCacheResult = await _fastCacheProvider.FetchArtistsFromCacheAsync(artistNames);
            artists.AddRange(fastCacheResult);

            // Matching is case-insensitive, and Except also drops duplicates. For example, names
            // ["Abba","abba","Queen"] with a distributed hit named "ABBA" leave only ["Queen"] for
            // the database.
            var notFoundInFastCache = artistNames.Except(fastCacheResult.Select(a => a.Name), StringComparer.InvariantCultureIgnoreCase).ToList();

            if (notFoundInFastCache.Any())
            {
                _logger.Debug("Could not find all artist tags in fastCache, doing lookup in DB for {0} artists. Some are: {1}", notFoundInFastCache.Count, string.Join(",", notFoundInFastCache.Take(5)));

                var dbCacheResult = await _dbCacheProvider.FetchArtistsFromCacheAsync(notFoundInFastCache.ToList());
                foreach (var artist in dbCacheResult)
                {
                    // Each database hit is written to the distributed cache synchronously, one
                    // artist at a time, before it is added to the result.
                    _fastCacheProvider.CacheArtist(artist);
                    artists.Add(artist);
                }
            }

            return artists;
        }

        public void CacheGenreMatch(Application application, Artist artist, IEnumerable<GenreMatch> genres)
        {
            foreach (ICacheProvider cacheProvider in _cacheProviders)
            {
                cacheProvider.CacheGenreMatch(application, artist, genres);
            }
        }

        /// <summary>
        /// Same first-hit rule as the similar-artist lookup: null and empty lists both count as
        /// misses.
        /// </summary>
        public List<GenreMatch> FetchGenreMatchFromCache(Application application, Artist artistName)
        {
            foreach (ICacheProvider cacheProvider in _cacheProviders)
            {
                List<GenreMatch> similarArtists = cacheProvider.FetchGenreMatchFromCache(application, artistName);
                if (similarArtists != null && similarArtists.Any())
                {
                    if (cacheProvider.GetCacheProviderName() != _fastCacheProvider.GetCacheProviderName())
                    {
                        _fastCacheProvider.CacheGenreMatch(application, artistName, similarArtists); //Cache in fastCacheProvider if item was found in other
                    }
                    return similarArtists;
                }
            }
            return null;
        }

        public void CacheGenreArtists(Contracts.Entities.Genre.Genre genre, IEnumerable<SimilarArtistMatch> artists)
        {
            foreach (ICacheProvider cacheProvider in _cacheProviders)
            {
                cacheProvider.CacheGenreArtists(genre, artists);
            }
        }

        /// <summary>
        /// Returns null when neither layer has a non-empty list for the genre; a hit in the
        /// database layer is copied into the distributed cache.
        /// </summary>
        public List<SimilarArtistMatch> FetchGenreArtists(Contracts.Entities.Genre.Genre genre)
        {
            foreach (ICacheProvider cacheProvider in _cacheProviders)
            {
                List<SimilarArtistMatch> artists = cacheProvider.FetchGenreArtists(genre);
                if (artists != null && artists.Any())
                {
                    if (cacheProvider.GetCacheProviderName() != _fastCacheProvider.GetCacheProviderName())
                    {
                        _fastCacheProvider.CacheGenreArtists(genre, artists); //Cache in fastCacheProvider if item was found in other
                    }
                    return artists;
                }
            }
            return null;
        }

        /// <summary>
        /// Fixed identifier for this composite. It differs from the inner providers' names, which
        /// the fetch methods compare against the fast provider's name.
        /// </summary>
        public string GetCacheProviderName()
        {
            return "MusicMatch.PlaylistGeneration.Caching.MultiplexCacheProvider";
        }

        //Tags
        public void CacheArtistTags(string artist, List<Tag> tags)
        {
            foreach (ICacheProvider cacheProvider in _cacheProviders)
            {
                cacheProvider.CacheArtistTags(artist, tags);
            }
        }

        /// <summary>
        /// Only null counts as a miss here. An empty tag list in the distributed cache is returned
        /// as is, without querying the database.
        /// </summary>
        public async Task<List<Tag>> FetchArtistTagsFromCacheAsync(string artist)
        {
            foreach (ICacheProvider cacheProvider in _cacheProviders)
            {
                List<Tag> tags = await cacheProvider.FetchArtistTagsFromCacheAsync(artist);
                if (tags != null)
                {
                    if (cacheProvider.GetCacheProviderName() != _fastCacheProvider.GetCacheProviderName())
                    {
                        _fastCacheProvider.CacheArtistTags(artist, tags); //Cache in fastCacheProvider if item was found in other
                    }
                    return tags;
                }
            }
            return null;
        }

        /// <summary>
        /// The distributed-cache dictionary is reused as the return value, so database hits are
        /// added into it rather than into a new dictionary.
        /// </summary>
        public async Task<Dictionary<string, List<Tag>>> FetchArtistsTagsFromCacheAsync(List<string> artists)
        {
            var fastCacheResult = await _fastCacheProvider.FetchArtistsTagsFromCacheAsync(artists);

            // Except here uses the default string comparison, unlike the artist batch methods, so
            // a key that differs only in case from a requested name counts as not found.
            var notFoundInFastCache = artists.Except(fastCacheResult.Keys).ToList();
            
            if (notFoundInFastCache.Any())
            {
                _logger.Debug("Could not find all artist tags in fastCache, doing lookup in DB for {0} artists. Some are: {1}", notFoundInFastCache.Count, string.Join(",", notFoundInFastCache.Take(5)));
                var dbCacheResult = await _dbCacheProvider.FetchArtistsTagsFromCacheAsync(notFoundInFastCache.ToList());
                foreach (var result in dbCacheResult)
                {
                    _fastCacheProvider.CacheArtistTags(result.Key, result.Value);
                    _logger.Debug("Found in DB, adding to fastCache: {0}", result.Key);

                    // Guarding with ContainsKey means a database result is only added when the
                    // dictionary has no entry for that key yet; the write-back to the distributed
                    // cache above happens either way.
                    if (!fastCacheResult.ContainsKey(result.Key))
                    {
                        fastCacheResult.Add(result.Key, result.Value);
                    }
                }
            }

            return fastCacheResult;
        }

        public async Task<List<RankedItem<Track>>> FetchTopTrackForTagAsync(string tag)
        {
            foreach (ICacheProvider cacheProvider in _cacheProviders)
            {
                // The write-back below is awaited, so on a database hit the caller waits for the
                // whole track list to be stored in the distributed cache before getting the
                // result.
                List<RankedItem<Track>> tracks = await cacheProvider.FetchTopTrackForTagAsync(tag); //Can potentially be a LOT of tracks
                if (tracks != null && tracks.Any())
                {
                    if (cacheProvider.GetCacheProviderName() != _fastCacheProvider.GetCacheProviderName())
                    {
                        await _fastCacheProvider.CacheTopTrackForTagAsync(tag, tracks); //Cache in fastCacheProvider if item was found in other, slow
                    }
                    return tracks;
                }
            }
            return null;
        }

        /// <summary>
        /// Each provider's write is awaited before the next starts, so the database write begins
        /// only after the distributed write completes.
        /// </summary>
        public async Task CacheTopTrackForTagAsync(string tag, List<RankedItem<Track>> topTracks)
        {
            foreach (ICacheProvider cacheProvider in _cacheProviders)
            {
                await cacheProvider.CacheTopTrackForTagAsync(tag, topTracks);
            }
        }

        public async Task CacheTrackTagsAsync(Track track, List<Tag> tags)
        {
            foreach (ICacheProvider cacheProvider in _cacheProviders)
            {
                await cacheProvider.CacheTrackTagsAsync(track, tags);
            }
        }

        /// <summary>
        /// Both null and empty tag lists count as misses; a database hit is awaited into the
        /// distributed cache before it is returned.
        /// </summary>
        public async Task<List<Tag>> FetchTrackTagsFromCacheAsync(Track track)
        {
            foreach (ICacheProvider cacheProvider in _cacheProviders)
            {
                List<Tag> tags = await cacheProvider.FetchTrackTagsFromCacheAsync(track);
                if (tags != null && tags.Any())
                {
                    if (cacheProvider.GetCacheProviderName() != _fastCacheProvider.GetCacheProviderName())
                    {
                        await _fastCacheProvider.CacheTrackTagsAsync(track, tags); //Cache in fastCacheProvider if item was found in other
                    }
                    return tags;
                }
            }
            return null;
        }

        /// <summary>
        /// Keys are matched case-insensitively against the requested artist names. Only names
        /// missing from the distributed result are sent to the database, in one call.
        /// </summary>
        public async Task<Dictionary<string, List<ExtendedTrack>>> FetchExtendedTopTracksForArtistsAsync(List<string> artists, ServiceType serviceType)
        {
            var fastCacheResult = await _fastCacheProvider.FetchExtendedTopTracksForArtistsAsync(artists, serviceType);
           
            var notFoundInFastCache = artists.Except(fastCacheResult.Keys, StringComparer.InvariantCultureIgnoreCase).ToList();

            if (notFoundInFastCache.Any())
            {
                _logger.Debug("Could not find all artists in fastCache, doing lookup in DB for {0} artists. Some are: {1}", notFoundInFastCache.Count, string.Join(",", notFoundInFastCache.Take(5)));
                var dbCacheResult = await _dbCacheProvider.FetchExtendedTopTracksForArtistsAsync(notFoundInFastCache.ToList(), serviceType);
                foreach (var result in dbCacheResult)
                {
                    // The returned task is not awaited here, so the result can be returned before
                    // the distributed cache has stored these tracks.
                    _fastCacheProvider.CacheExtendedTopTracksForArtistAsync(result.Key, result.Value, serviceType).FireAndForget();
                    fastCacheResult.Add(result.Key, result.Value);
                }
            }

            return fastCacheResult;
        }

        /// <summary>
        /// Only null is a miss, so an empty track list from the distributed cache is returned
        /// without a database lookup.
        /// </summary>
        public async Task<List<ExtendedTrack>> FetchExtendedTopTracksForArtistAsync(string artistName, ServiceType serviceType)
        {
            foreach (ICacheProvider cacheProvider in _cacheProviders)
            {
                List<ExtendedTrack> topTracks = await cacheProvider.FetchExtendedTopTracksForArtistAsync(artistName, serviceType);
                if (topTracks != null)
                {
                    if (cacheProvider.GetCacheProviderName() != _fastCacheProvider.GetCacheProviderName())
                    {
                        await _fastCacheProvider.CacheExtendedTopTracksForArtistAsync(artistName, topTracks, serviceType); //Cache in fastCacheProvider if item was found in other
                    }
                    return topTracks;
                }
            }
            return null;
        }

        /// <summary>
        /// Awaits each provider in list order; the database write runs only after the distributed
        /// write has finished.
        /// </summary>
        public async Task CacheExtendedTopTracksForArtistAsync(string artistName, List<ExtendedTrack> tracks, ServiceType serviceType)
        {
            foreach (ICacheProvider cacheProvider in _cacheProviders)
            {
                await cacheProvider.CacheExtendedTopTracksForArtistAsync(artistName, tracks, serviceType);
            }
        }

        public void CacheExtendedTopTracksForTag(string tag, List<GroupedExtendedTrack> groupedExtendedTracks)
        {
            foreach (ICacheProvider cacheProvider in _cacheProviders)
            {
                cacheProvider.CacheExtendedTopTracksForTag(tag, groupedExtendedTracks);
            }
        }

        /// <summary>
        /// Synchronous counterpart of the tag lookups: a non-null list from either layer is
        /// returned, and a database hit is written to the distributed cache first.
        /// </summary>
        public List<GroupedExtendedTrack> FetchExtendedTopTracksForTag(string tag)
        {
            foreach (ICacheProvider cacheProvider in _cacheProviders)
            {
                List<GroupedExtendedTrack> tracks = cacheProvider.FetchExtendedTopTracksForTag(tag);
                if (tracks != null)
                {
                    if (cacheProvider.GetCacheProviderName() != _fastCacheProvider.GetCacheProviderName())
                    {
                        _fastCacheProvider.CacheExtendedTopTracksForTag(tag, tracks); //Cache in fastCacheProvider if item was found in other
                    }
                    return tracks;
                }
            }
            return null;
        }
    }
}
