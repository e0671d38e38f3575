/*
 * Resolves artists, their tags and genres, similar artists and enriched top tracks by combining a
 * local cache provider, a distributed cache, Redis, Last.fm, Spotify and Deezer. Reads mostly go
 * to cache first. On a miss, single-item methods fetch inline and write the result back, while
 * batch methods return only what is already cached and queue the misses on the thread pool so that
 * later calls find them. Empty results are remembered through the artist correction manager and
 * the "NoTags:" and "NoTracks:" markers, which stops repeated lookups. Spotify data is turned into
 * ExtendedTrack values by FillSpotifyExtendedValuesAsync, which both artist and tag lookups reach.
 */
using MoreLinq;
using NLog;
using Sony.Norraro.Contracts.Definitions;
using Sony.Norraro.Contracts.Entities;
using Sony.Norraro.Contracts.Entities.Genre;
using Sony.Norraro.ErrorLogging;
using Sony.Norraro.PlaylistGeneration.Caching;
using Sony.Norraro.PlaylistGeneration.Data;
using Sony.Norraro.PlaylistGeneration.MusicInfoStore;
using Sony.Norraro.Core.Genres;
using Sony.Norraro.DeezerAPI;
using Sony.Norraro.SpotifyWebAPI;
using Sony.Norraro.Utility;
using Sony.Norraro.Utility.Extensions;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Sony.Norraro.DistributedCaching;
using StackExchange.Redis;

namespace Sony.Norraro.PlaylistGeneration
{
    /// <summary>
    /// Holds no per-request state, so one instance can serve many callers; the background methods
    /// run on thread-pool threads against the same fields.
    /// </summary>
    public class PlaylistGenerationManager
    {
        private readonly LastFmManager _lastFmMusicInfoStore;
        private readonly ArtistCorrectionManager _artistCorrectionManager;
        /// <summary>
        /// Static so that the static FillSpotifyExtendedValuesAsync can reach it. Every constructor
        /// call assigns it, so all instances use the client passed most recently.
        /// </summary>
        private static Sony.Norraro.SpotifyWebAPI.SpotifyWebApi _spotifyWebApi;
        private readonly DistributedCacheHandler _distributedCacheHandler;
        /// <summary>
        /// Typed as the interface but filled from a MultiplexCacheProvider in the constructor; it
        /// is the store for artists, tags, similar artists and top tracks, whereas
        /// _distributedCacheHandler holds only the negative markers and extended-track entries.
        /// </summary>
        private readonly ICacheProvider _cacheProvider ;
        private readonly DeezerApi _deezerApi;
        private readonly GenreManager _genreManager;
        /// <summary>
        /// Used only for the per-tag "has fetched" flags, which need an expiry that the other
        /// caches here do not set.
        /// </summary>
        private readonly IDatabase _redisDatabase;
        private readonly Logger _logger;

        public PlaylistGenerationManager(LastFmManager lastFmManager,
                                         ArtistCorrectionManager artistCorrectionManager,
                                         SpotifyWebApi spotifyWebApi,
                                         DistributedCacheHandler distributedCacheHandler,
                                         MultiplexCacheProvider multiplexCacheProvider,
                                         DeezerApi deezerApi,
                                         GenreManager genreManager, IDatabase redisDatabase)
        {
            _lastFmMusicInfoStore = lastFmManager;
            _artistCorrectionManager = artistCorrectionManager;
            _spotifyWebApi = spotifyWebApi;
            _distributedCacheHandler = distributedCacheHandler;
            _cacheProvider = multiplexCacheProvider;
            _deezerApi = deezerApi;
            _genreManager = genreManager;
            _redisDatabase = redisDatabase;
            _logger = LogManager.GetLogger("TrackSuggestionManager2");
        }

        public async Task<List<Artist>> GetArtistsAsync(List<string> artistNames)
        {
            // Null or empty input returns an empty list without touching the cache.
            if (artistNames == null || !artistNames.Any())
            {
                return new List<Artist>();
            }

            // Only cached artists are returned; this method never waits on Last.fm.
            var foundArtists = await _cacheProvider.FetchArtistsFromCacheAsync(artistNames);

            // Missing names are found by exact string comparison against the cached artists'
            // names, so a cached "Adele" does not cover a request for "adele".
            var missingArtists = artistNames.Except(foundArtists.Select(a => a.Name)).ToList();

            if (missingArtists.Any())
            {
                // Runs without being awaited; the caller gets only the cached subset now, and
                // later calls see the artists once the background work has cached them.
                FetchMissingArtistsInBackground(missingArtists);
            }

            return foundArtists;
        }

        private void FetchMissingArtistsInBackground(IEnumerable<string> missingArtists)
        {
            // The async lambda runs as fire-and-forget on a pool thread. The try surrounds the
            // whole loop, so the first exception is logged and the remaining artists in the list
            // are skipped.
            ThreadPool.QueueUserWorkItem(async ms =>
            {
                try
                {
                    foreach (string missingArtist in missingArtists)
                    {
                        Artist foundArtist = await _lastFmMusicInfoStore.GetArtistAsync(missingArtist);
                        if (foundArtist == null)
                        {
                            // Records a name Last.fm does not know, so GetArtistAsync returns null
                            // for it without another lookup.
                            _artistCorrectionManager.SetKnownUnknown(missingArtist);
                        }
                        else
                        {
                            // A case-insensitive mismatch means Last.fm corrected the name; the
                            // mapping lets GetArtistAsync reach the cached entry through
                            // GetCorrectSpelling next time.
                            if (!foundArtist.Name.Equals(missingArtist, StringComparison.InvariantCultureIgnoreCase))
                            {
                                _artistCorrectionManager.SetMisspelled(missingArtist, foundArtist.Name);
                            }
                            _cacheProvider.CacheArtist(foundArtist);
                        }
                    }
                }
                catch (Exception e)
                {
                    ErrorLoggingManager.Instance.LogError(e);
                }
            });
        }

        /// <summary>
        /// Lookup order is cache by the given name, then the known-unknown set, then cache by a
        /// stored correct spelling, then Last.fm. Example: "Bjork" misses the cache, has no
        /// correction, and Last.fm returns "Björk"; the misspelling is recorded, and an already
        /// cached "Björk" is returned in place of the fresh object.
        /// </summary>
        public async Task<Artist> GetArtistAsync(string artistName)
        {
            if (string.IsNullOrWhiteSpace(artistName))
            {
                return null;
            }
            Artist artist = null;
            artist = _cacheProvider.FetchArtistFromCache(artistName);
            if (artist != null)
            {
                return artist;
            }

            // Names that Last.fm failed to find earlier return null here, so unknown names cost
            // one remote call at most.
            if (_artistCorrectionManager.IsKnownUnknown(artistName))
            {
                return null;
            }

            var likelyCorrectSpelling = _artistCorrectionManager.GetCorrectSpelling(artistName);
            if (!string.IsNullOrWhiteSpace(likelyCorrectSpelling))
            {
                // From here on the corrected name replaces the input, so the Last.fm lookup and
                // any new known-unknown or misspelling records use the corrected spelling.
                artistName = likelyCorrectSpelling;
                artist = _cacheProvider.FetchArtistFromCache(artistName);
                if (artist != null)
                {
                    return artist;
                }
            }

            artist = await _lastFmMusicInfoStore.GetArtistAsync(artistName);

            if (artist == null)
            {
                _artistCorrectionManager.SetKnownUnknown(artistName);
                return null;
            }
            if (!artist.Name.Equals(artistName, StringComparison.InvariantCultureIgnoreCase))
            {
                _artistCorrectionManager.SetMisspelled(artistName, artist.Name);
                // Prefers an existing cache entry under the canonical name over the fresh Last.fm
                // object, so callers get the same cached data whichever spelling they used.
                var cachedArtist = _cacheProvider.FetchArtistFromCache(artist.Name);
                if (cachedArtist != null)
                {
                    return cachedArtist;
                }
            }

            if (artist != null)
            {
                _cacheProvider.CacheArtist(artist);
            }
            return artist;
        }

        /// <summary>
        /// A null result from the tag cache means not cached; a cached empty list counts as cached
        /// and simply matches no genres.
        /// </summary>
        public async Task<IEnumerable<GenreMatch>> GetGenresAsync(Application application, Artist artist)
        {
            var genreMatches = new List<GenreMatch>();
            var tags = await _cacheProvider.FetchArtistTagsFromCacheAsync(artist.Name);
            if (tags == null)
            {
                tags = await _lastFmMusicInfoStore.GetTagsAsync(artist);
                // Empty Last.fm results are not cached here, so an artist without tags is queried
                // again on every call.
                if (tags != null && tags.Any())
                {
                    _cacheProvider.CacheArtistTags(artist.Name, tags);
                }
                else
                {
                    return genreMatches;
                }
            }

            genreMatches = _genreManager.MatchGenres(application, tags).ToList();
            return genreMatches;
        }

        public async Task<IEnumerable<RankedItem<Genre>>> GetArtistTagsAsync(Application application, Artist artist)
        {
            // Tags may be null when both the cache and Last.fm give nothing; MatchTags receives
            // that value as is.
            var tags = await GetArtistTagsInternalAsync(artist);
            return _genreManager.MatchTags(application, tags);
        }

        /// <summary>
        /// Unlike GetGenresAsync, this caches any non-null result, including an empty list, so an
        /// artist with no tags is not looked up again.
        /// </summary>
        private async Task<List<Tag>> GetArtistTagsInternalAsync(Artist artist)
        {
            var tags = await _cacheProvider.FetchArtistTagsFromCacheAsync(artist.Name);
            if (tags == null)
            {
                tags = await _lastFmMusicInfoStore.GetTagsAsync(artist);
                if (tags != null)
                {
                    _cacheProvider.CacheArtistTags(artist.Name, tags);
                }
            }

            return tags;
        }

        /// <summary>
        /// Batch form: returns only the artists whose tags are in cache, keyed by name, and fills
        /// the rest in the background.
        /// </summary>
        private async Task<Dictionary<string, List<Tag>>> GetArtistTagsInternalAsync(List<Artist> artists)
        {
            var artistNames = artists.Select(a => a.Name).ToList();
            var tags = await _cacheProvider.FetchArtistsTagsFromCacheAsync(artistNames);

            // Compared ignoring case, so a cache key "adele" covers a request for "Adele".
            var missingArtists = artistNames.Except(tags.Keys, StringComparer.InvariantCultureIgnoreCase).ToList();

            if (missingArtists.Any())
            {
                GetMissingArtistsTagsInBackground(missingArtists);
            }

            return tags;
        }

        /// <summary>
        /// The "NoTags:" distributed marker records artists for which Last.fm returned no tags, so
        /// later background runs skip them. The try surrounds the loop, so an exception ends the
        /// whole run.
        /// </summary>
        private void GetMissingArtistsTagsInBackground(List<string> missingArtists)
        {
            ThreadPool.QueueUserWorkItem(async state =>
            {
                try
                {
                    foreach (string missingArtist in missingArtists)
                    {
                        string cacheKey = "NoTags:" + missingArtist;
                        // The "as bool?" cast treats a missing entry or a non-bool value as
                        // unmarked, so only a stored true skips the lookup.
                        if (_distributedCacheHandler.Get(cacheKey) as bool? != true)
                        {
                            var artist = missingArtist;
                            var tags = await _lastFmMusicInfoStore.GetTagsAsync(new Artist(artist));
                            if (tags != null && tags.Any())
                            {
                                _cacheProvider.CacheArtistTags(artist, tags);
                            }
                            else
                            {
                                // Only an empty or null tag list sets the marker; an exception
                                // from Last.fm leaves the artist unmarked, so it is tried again
                                // later.
                                _distributedCacheHandler.Put(cacheKey, true);
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    ErrorLoggingManager.Instance.LogError(e);
                }
            });
        }

        /// <summary>
        /// The genre list is loaded once and shared by every parallel iteration. Artists whose tags
        /// are not cached yet are left out of the result, since their tags are only being fetched
        /// in the background.
        /// </summary>
        public async Task<Dictionary<string, IEnumerable<RankedItem<Genre>>>> GetArtistTagsAsync(Application app, List<Artist> artists)
        {
            var allArtistTags = new ConcurrentDictionary<string, IEnumerable<RankedItem<Genre>>>();
            var allGenres = _genreManager.GetGenres(app).ToList();
            var tags = await GetArtistTagsInternalAsync(artists);
            // Iterations run concurrently, hence the ConcurrentDictionary. With duplicate artist
            // names, the first TryAdd wins and later ones are dropped.
            Parallel.ForEach(artists, artist =>
            {
                // The lookup uses the exact artist name. Entries that
                // FetchArtistsTagsFromCacheAsync returns under a differently cased key are not
                // found here.
                if (tags.TryGetValue(artist.Name, out List<Tag> artistTags))
                {
                    var artistGenres = _genreManager.MatchTags(allGenres, artistTags);
                    allArtistTags.TryAdd(artist.Name, artistGenres);
                }
            });
            return allArtistTags.ToDictionary(k => k.Key, v => v.Value);
        }

        public async Task<IEnumerable<GenreMatch>> GetGenresAsync(Application app, Track track, bool ignoreCache = false)
        {
            var genreMatches = new List<GenreMatch>();
            var tags = await _cacheProvider.FetchTrackTagsFromCacheAsync(track);
            // The non-short-circuit "|" still runs the cache read when ignoreCache is true, but
            // any cached value is then replaced by a fresh Last.fm result.
            if (tags == null | ignoreCache)
            {
                // fetch
                tags = await _lastFmMusicInfoStore.GetTagsAsync(track);

                if (tags == null || !tags.Any())
                {
                    return genreMatches; // tag not found or no valid tags
                }
                // Only a non-empty result is cached, so with ignoreCache an empty Last.fm answer
                // leaves the old cached tags in place, but this call still returns no matches.
                await _cacheProvider.CacheTrackTagsAsync(track, tags);
            }
            genreMatches = _genreManager.MatchGenres(app, tags).ToList();
            return genreMatches;
        }


        /// <summary>
        /// The full list is cached and pageSize is applied only on return, so later calls with a
        /// larger page size are served from cache.
        /// </summary>
        public async Task<IEnumerable<SimilarArtistMatch>> GetSimilarArtistsAsync(Artist artist, int pageSize, bool ignoreCache = false)
        {
            var artists = _cacheProvider.FetchSimilarArtistsFromCache(artist.Name);
            // An empty cached list is treated like a miss, so artists with no similar artists are
            // queried on Last.fm again each time.
            if (artists == null || !artists.Any() || ignoreCache)
            {
                artists = new List<SimilarArtistMatch>();
                var similarArtists = await _lastFmMusicInfoStore.GetSimilarArtistsAsync(artist.Name);
                if (similarArtists != null && similarArtists.Any())
                {
                    // let's correct them if we have something better in cache
                    foreach (var similarArtistMatch in similarArtists)
                    {
                        // Each similar artist goes through GetArtistAsync one after another, which
                        // may call Last.fm for each name and record spellings and unknowns. Names
                        // that resolve are replaced by the cached or canonical Artist before
                        // caching.
                        var foundArtist = await GetArtistAsync(similarArtistMatch.Artist.Name);
                        if (foundArtist != null)
                        {
                            // we have found something, so use this artist as the base artist
                            similarArtistMatch.Artist = foundArtist;
                        }
                    }

                    _cacheProvider.CacheSimilarArtists(artist, similarArtists);
                    artists = similarArtists;
                }
            }

            // If Last.fm returned nothing, artists is the new empty list and the result is empty.
            return artists.Take(pageSize);
        }

        /// <summary>
        /// Maps Last.fm tag top tracks to Spotify tracks and pairs each enriched Spotify track with
        /// its Last.fm ranked item.
        /// </summary>
        internal async Task<List<GroupedExtendedTrack>> GetGroupedExtendedTrackAsync(List<RankedItem<Track>> lastFmTopTracks)
        {
            var matchedTrackIds = new ConcurrentBag<string>();
            var mappingTable = new ConcurrentDictionary<string, RankedItem<Track>>();
            // Tracks without an MBID are dropped, because GetExtendedTracksForTag later removes
            // duplicates by MBID.
            lastFmTopTracks = lastFmTopTracks.Where(l => !string.IsNullOrWhiteSpace(l.Item.MBID)).ToList();

            await lastFmTopTracks.ForEachAsync(1, async trackItem =>
                {
                    var track = trackItem.Item;
                    // Searches with "artist:<artist> <title>" and takes the first result whose
                    // artist names contain the Last.fm artist name exactly (case-sensitive) and
                    // whose title matches ignoring case; tracks with no such result are dropped.
                    var bestMatch = (await _spotifyWebApi.SearchTracksAsync("artist:" + track.ArtistName + " " + track.Name)).tracks.items.FirstOrDefault(t =>
                       t.artists.Select(a => a.name).Contains(track.ArtistName) && t.name.Equals(track.Name, StringComparison.InvariantCultureIgnoreCase));
                    if (bestMatch != null)
                    {
                        var spotifyId = bestMatch.id;
                        // The mapping is keyed by Spotify id; if two Last.fm items match the same
                        // id, only the first is kept in the table.
                        mappingTable.TryAdd(spotifyId, trackItem);
                        matchedTrackIds.Add(spotifyId);
                    }
                });
            var extendedTracks = await FillSpotifyExtendedValuesAsync(matchedTrackIds.ToList());
            // The inner join on the id taken from each extended track's link keeps only tracks
            // that Spotify returned. Each group gets one rebuilt Spotify track, and its duration
            // is converted back from seconds, so 215 becomes 215000 ms.
            var extendedTracksWithSpotifyIds = extendedTracks.Join(mappingTable, extendedTrack => extendedTrack.SpotifyLink.ExtractTrackID(), pair => pair.Key, (track, pair) => new GroupedExtendedTrack { ExtendedTrack = track, MBID = pair.Value.Item.MBID, SpotifyTracks = new List<SpotifyWebAPI.Model.Track> { new SpotifyWebAPI.Model.Track { uri = track.SpotifyLink.Uri, name = track.Title, available_markets = track.Territories, artists = new List<SpotifyWebAPI.Model.Artist> { new SpotifyWebAPI.Model.Artist { name = track.ArtistName } }, duration_ms = track.Duration * 1000 } }, Track = pair.Value });
            return extendedTracksWithSpotifyIds.ToList();
        }

        /// <summary>
        /// Returns only cached artists, each filtered to the region and cut to artistPageSize;
        /// uncached artists are absent from the result while they are fetched in the background.
        /// </summary>
        public async Task<Dictionary<string, List<ExtendedTrack>>> GetExtendedTopTracksForArtistsAsync(List<string> artists, int artistPageSize, string spotifyRegionCode = null,
            bool ignoreCache = false, ServiceType serviceType = ServiceType.Spotify)
        {
            var allResults = new ConcurrentDictionary<string, List<ExtendedTrack>>();
            var cachedResults = await _cacheProvider.FetchExtendedTopTracksForArtistsAsync(artists, serviceType);
            cachedResults.ForEach(a => allResults.TryAdd(a.Key, a.Value));
            // Matched ignoring case, so a cache entry "adele" covers "Adele".
            var missingArtists = artists.Except(cachedResults.Keys, StringComparer.InvariantCultureIgnoreCase).ToList();
            if (missingArtists.Any())
            {
                _logger.Debug("Could not find artists in local cache. Doing lookup in background for {0} artists. Some are: {1}", missingArtists.Count, string.Join(",", missingArtists.Take(5)));
                GetMissingArtistsInBackground(missingArtists, serviceType);
            }
            var finalResult = new Dictionary<string, List<ExtendedTrack>>();
            foreach (var allResult in allResults)
            {
                // The region filter runs before Take, so an artist gets up to artistPageSize
                // tracks that are playable in the region, not a cut of the full list.
                var tracks = allResult.Value.Where(t => IsInTerritory(t, spotifyRegionCode)).Take(artistPageSize).ToList();
                finalResult.Add(allResult.Key, tracks);
            }
            return finalResult;
        }

        /// <summary>
        /// Blocks the pool thread on each lookup in turn, so artists are fetched one at a time.
        /// Each lookup has its own try, so one failing artist does not stop the others.
        /// </summary>
        private void GetMissingArtistsInBackground(List<string> missingArtists, ServiceType serviceType)
        {
            ThreadPool.QueueUserWorkItem(a =>
            {
                foreach (var missingArtist in missingArtists)
                {
                    try
                    {
                        // The result is discarded; GetExtendedTrackFromSourceAsync writes either
                        // the tracks or the "NoTracks:" marker to cache itself.
                        var _ = GetExtendedTrackFromSourceAsync(missingArtist, serviceType).Result;
                    }
                    catch (Exception e)
                    {
                        ErrorLoggingManager.Instance.LogError(e);
                    }
                }
            });
        }

        public async Task<IEnumerable<ExtendedTrack>> GetExtendedTopTracksAsync(Artist artist, int pageSize, string spotifyRegionCode = null,
            bool ignoreCache = false, ServiceType serviceType = ServiceType.Spotify)
        {
            var artistName = artist.Name;
            var extendedTopTracks = await _cacheProvider.FetchExtendedTopTracksForArtistAsync(artistName, serviceType);
            // With "|", ignoreCache forces a source lookup even after a cache hit; that lookup
            // still returns empty when the artist has a "NoTracks:" marker.
            if (extendedTopTracks == null | ignoreCache)
            {
                extendedTopTracks = await GetExtendedTrackFromSourceAsync(artistName, serviceType);
            }
            if (extendedTopTracks != null)
            {
                // Example: pageSize 10 and region "SE" yield the first ten tracks, in cached
                // order, that pass IsInTerritory for "SE".
                return extendedTopTracks.Where(t => IsInTerritory(t, spotifyRegionCode)).Take(pageSize);
            }
            return new List<ExtendedTrack>();
        }

        /// <summary>
        /// Fetches an artist's top tracks from Spotify or Deezer, caches non-empty results and
        /// marks empty ones. Any other service type skips both branches, so it always ends with an
        /// empty result and a marker.
        /// </summary>
        public async Task<List<ExtendedTrack>> GetExtendedTrackFromSourceAsync(string artistName, ServiceType serviceType)
        {
            // The marker key holds only the artist name, not the service, so a miss on one service
            // also blocks later lookups on the other.
            if (_distributedCacheHandler.Get("NoTracks:" + artistName) as bool? == true)
            {
                return new List<ExtendedTrack>();
            }
            _logger.Debug("Lookup for artist {0}", artistName);
            var extendedTracks = new List<ExtendedTrack>();
            if (serviceType == ServiceType.Spotify)
            {
                // Asks Spotify for the artist's top tracks, passing 100.
                var spotifyRawTracks = await _spotifyWebApi.GetTopTracksAsync(artistName, 100);
                var spotifyTracks = BuildSpotifyTracks(spotifyRawTracks);
                if (spotifyTracks != null && spotifyTracks.Any())
                {
                    // Stays empty when Spotify returns no usable tracks, which leads to the
                    // "NoTracks:" marker below.
                    extendedTracks = await GetExtendedTracksAsync(spotifyTracks);
                }
            }
            else if (serviceType == ServiceType.Deezer)
            {
                int desiredArtistTracks = 100;
                _logger.Debug("Searching Deezer for artist {0}", artistName);
                var searchResponse = await _deezerApi.SearchArtistsAsync(artistName, 0, 5);
                // Only search results that are artists and whose names look like the requested
                // name are accepted; otherwise the result stays empty and the artist is marked.
                if (searchResponse.data.Count > 0)
                {
                    var foundArtist = searchResponse.data.FirstOrDefault(a => a.type == "artist" && TextUtility.LooksLikeSpecifiedArtist(a.name, artistName));
                    if (foundArtist != null)
                    {
                        _logger.Debug("Got good artist search result from Deezer: {0}", foundArtist.name);
                        var artistTracks = await _deezerApi.GetArtistTopTracksAsync(foundArtist.id, desiredArtistTracks);
                        _logger.Debug("Got artist top tracks from Deezer: {0}", artistTracks.data.Count);
                        // we have to call the get single track endpoint, because the top tracks endpoint does not provide isrc metainfo.
                        var deezerDetailedTracks = await _deezerApi.GetMultipleTracksAsync(artistTracks.data.Take(desiredArtistTracks).Select(t => t.id));
                        // got them
                        extendedTracks = deezerDetailedTracks.ItemIndex().Select(t =>
                        new ExtendedTrack
                        {
                            DeezerId = long.Parse(t.Item.id),
                            ArtistName = t.Item.artist.name,
                            Title = t.Item.title,
                            Territories = t.Item.available_countries,
                            ISRC = t.Item.isrc,
                            Duration = int.Parse(t.Item.duration),
                            Order = t.Index,
                            Tempo = t.Item.bpm
                        }).ToList();
                    }
                }
            }

            // This is the point where both the foreground and background paths write to cache, so
            // callers never need to cache the returned list themselves.
            if (extendedTracks.Any())
            {
                _logger.Debug("Background lookup for artist {0} got {1} results, caching that.", artistName, extendedTracks.Count);
                // found some tracks, so save them
                await _cacheProvider.CacheExtendedTopTracksForArtistAsync(artistName, extendedTracks, serviceType);
            }
            else
            {
                _logger.Debug("Background lookup for artist {0} got no results, caching that.", artistName);
                // no found, save that as well, so we do not have to search for this artist anymore
                _distributedCacheHandler.Put("NoTracks:" + artistName, true);
            }

            return extendedTracks;
        }

        /// <summary>
        /// Null entries are skipped. Only the first artist is kept, and integer division truncates
        /// the duration, so 215999 ms becomes 215 s.
        /// </summary>
        private List<Track> BuildSpotifyTracks(IEnumerable<SpotifyWebAPI.Model.Track> spotifyRawTracks)
        {
            return spotifyRawTracks.Where(t => t != null)
                   .Select(t => new Track
                   {
                       ID = -1,
                       Name = t.name,
                       ArtistName = t.artists.First().name,
                       Territories = t.available_markets,
                       SpotifyLink = new SpotifyLink(t.uri, false),
                       Duration = t.duration_ms / 1000,
                       ISRC = GetISRC(t)
                   }).ToList();
        }

        /// <summary>
        /// Returns null when Spotify gave no external ids for the track.
        /// </summary>
        private string GetISRC(SpotifyWebAPI.Model.Track track)
        {
            if (track.external_ids != null)
            {
                return track.external_ids.isrc;
            }
            return null;
        }

        /// <summary>
        /// Returns cached extended tracks when every input track is cached; if any track is
        /// missing, all input ids are fetched again and the cached list is replaced. Example: 9 of
        /// 10 links cached leads to one Spotify batch for all 10.
        /// </summary>
        public async Task<List<ExtendedTrack>> GetExtendedTracksAsync(List<Track> spotifyTracks)
        {
            var extendedTracks = GetCachedExtendedTracks(spotifyTracks);
            // A track counts as cached when some cached entry lists its link in SpotifyLinks.
            if (spotifyTracks.ToList().Where(t => !extendedTracks.Any(ti => ti.SpotifyLinks.Contains(t.SpotifyLink))).Any())
            {
                // Distinct ids keep one request entry per track even when the input repeats a
                // link.
                var result = await FillSpotifyExtendedValuesAsync(spotifyTracks.Select(t => t.SpotifyLink.ExtractTrackID()).Distinct().ToList());
                extendedTracks = result;
            }
            return extendedTracks;
        }

        /// <summary>
        /// Three batch calls (tracks, audio features, artists) feed dictionaries keyed by Spotify
        /// id. Output follows the order of trackIds, and ids that Spotify did not return are left
        /// out.
        /// </summary>
        private async static Task<List<ExtendedTrack>> FillSpotifyExtendedValuesAsync(List<string> trackIds)
        {
            var allResults = new List<ExtendedTrack>();
            var spotifyTracks = await _spotifyWebApi.GetAllTracksAsync(trackIds);
            // Entries with a null id are removed and duplicates dropped, because ToDictionary
            // throws on repeated keys.
            Dictionary<string, SpotifyWebAPI.Model.Track> albumDictionary = spotifyTracks
                                                                                .Where(t => t?.id != null)
                                                                                .DistinctBy(k => k.id)
                                                                                .ToDictionary(k => k.id, v => v);
            var audioFeatures = await _spotifyWebApi.GetAllAudioFeatureForTracksAsync(trackIds);
            Dictionary<string, SpotifyWebAPI.Model.TrackAudioFeature> trackAudioFeaturesDictionary = new Dictionary<string, SpotifyWebAPI.Model.TrackAudioFeature>();
            // Audio features may be null as a whole; the dictionary then stays empty and tracks
            // keep their basic values.
            if (audioFeatures != null)
            {
                trackAudioFeaturesDictionary = audioFeatures.Where(t => t?.id != null).DistinctBy(k => k.id).ToDictionary(k => k.id, v => v);
            }
            // Only the first artist of each track is requested; Distinct keeps the later
            // ToDictionary from meeting repeated keys.
            var artistIds = spotifyTracks.Where(t => t?.id != null).Select(t => t.artists.First().id).Distinct().ToList();
            var spotifyArtists = await _spotifyWebApi.GetAllArtistsAsync(artistIds);
            Dictionary<string, SpotifyWebAPI.Model.Artist> artistsDictionary = spotifyArtists.ToDictionary(k => k.id, v => v);
            foreach (var id in trackIds)
            {
                var spotifyTrack = albumDictionary.GetValueOrDefault(id);
                if (spotifyTrack != null)
                {
                    var spotifyLink = new SpotifyLink(spotifyTrack.uri, true);
                    ExtendedTrack extTrack = new ExtendedTrack
                    {
                        SpotifyLink = spotifyLink,
                        SpotifyLinks = new List<SpotifyLink> { spotifyLink },
                        ArtistName = spotifyTrack.artists.FirstOrDefault()?.name,
                        Title = spotifyTrack.name,
                        Hotness = spotifyTrack.popularity / 100.0,
                        ISRC = spotifyTrack.external_ids?.isrc,
                        ArtistFamiliarity = (spotifyTrack.artists?.First()?.popularity / 100.0),
                        ArtistHotnesss = (spotifyTrack.artists?.First()?.popularity / 100.0),
                        Duration = spotifyTrack.duration_ms / 1000
                    };
                    var artistId = spotifyTrack.artists?.First()?.id;
                    if (artistId != null)
                    {
                        var artist = artistsDictionary.GetValueOrDefault(artistId);
                        if (artist != null)
                        {
                            extTrack.ArtistFamiliarity = (artist.popularity / 100.0);
                            extTrack.ArtistHotnesss = (artist.popularity / 100.0);
                        }
                    }
                    // When features exist, their duration overrides the track's, and the remaining
                    // fields are filled with fixed values, including an empty song-type list and a
                    // null Deezer id.
                    var audioFeature = trackAudioFeaturesDictionary?.GetValueOrDefault(id);
                    if (audioFeature != null)
                    {
                        extTrack.Energy = audioFeature.energy;
                        extTrack.ArtistMoods = null;
                        extTrack.Danceability = audioFeature.danceability;
                        extTrack.DeezerId = null;
                        extTrack.Duration = audioFeature.duration_ms / 1000;
                        extTrack.FetchCodeVersion = 2;
                        extTrack.FetchDate = DateTime.UtcNow;
                        extTrack.Loudness = audioFeature.loudness;
                        extTrack.Mode = audioFeature.mode;
                        extTrack.SongType = new List<string>();
                        extTrack.Tempo = audioFeature.tempo;
                    }
                    allResults.Add(extTrack);
                }
            }
            return allResults;
        }

        /// <summary>
        /// Looks up all tracks in one distributed-cache request, then keeps, in input order, only
        /// the entries that are ExtendedTrack values; missing or differently typed entries are
        /// skipped.
        /// </summary>
        private List<ExtendedTrack> GetCachedExtendedTracks(List<Track> spotifyTracks)
        {
            var allResults = new List<ExtendedTrack>();
            // prepare cache keys
            var cacheKeys = spotifyTracks.Select(t => BuildExtendedCacheKey(t.SpotifyLink));
            IDictionary<string, object> results = _distributedCacheHandler.Get(cacheKeys);
            foreach (var track in spotifyTracks)
            {
                var cacheKey = BuildExtendedCacheKey(track.SpotifyLink);
                if (results.ContainsKey(cacheKey))
                {
                    var result = results[cacheKey] as ExtendedTrack;
                    if (result != null)
                    {
                        allResults.Add(result);
                    }
                }
            }
            return allResults;
        }

        private string BuildExtendedCacheKey(SpotifyLink spotifyLink)
        {
            // Both the batch request and the per-track lookup in GetCachedExtendedTracks build
            // keys here, so the two always match.
            return $"CacheExtendedTrack-1.1:6:{spotifyLink.Uri}";
        }

        private bool IsInTerritory(ExtendedTrack track, string territoryCode)
        {
            // True when no region is asked for, the track has no territory data, a territory
            // matches ignoring case, or the list contains "worldwide". Example: "se" against
            // ["SE","NO"] passes, and so does [""].
            return territoryCode == null || EmptyTerritories(track.Territories) || track.Territories.Contains(territoryCode, StringComparer.InvariantCultureIgnoreCase) || track.Territories.Contains("worldwide");
        }

        private bool EmptyTerritories(IEnumerable<string> regions)
        {
            // Reuses the list when the input already is one, so it is not enumerated twice.
            var regionList = (regions as IList<string>) ?? regions.ToList();
            // Treats a list holding a single blank entry the same as an empty list.
            return !regionList.Any() || (regionList.Count() == 1 && string.IsNullOrWhiteSpace(regionList.First()));
        }

        private bool IsInTerritory(SpotifyWebAPI.Model.Track spotifyTrack, string regionCode)
        {
            // Same rules as the ExtendedTrack overload, applied to a Spotify track's markets.
            return regionCode == null || EmptyTerritories(spotifyTrack.available_markets) || spotifyTrack.available_markets.Contains(regionCode, StringComparer.InvariantCultureIgnoreCase) || spotifyTrack.available_markets.Contains("worldwide");
        }

        public async Task<List<RankedItem<Track>>> GetTopTracksForTagAsync(string tag, bool ignoreCache = false)
        {
            var topTracks = await _cacheProvider.FetchTopTrackForTagAsync(tag);
            // With "|", ignoreCache refetches from Last.fm; a null result is not cached, and the
            // old cache entry stays.
            if (topTracks == null | ignoreCache)
            {
                // fetch
                topTracks = _lastFmMusicInfoStore.GetTopTracksForTag(tag);
                if (topTracks != null)
                {
                    await _cacheProvider.CacheTopTrackForTagAsync(tag, topTracks);
                }
            }
            return topTracks;
        }

        /// <summary>
        /// A Last.fm failure is logged and yields an empty list rather than an exception.
        /// </summary>
        public IEnumerable<RankedItem<Genre>> GetRelatedTags(Application application, string tag)
        {
            List<Tag> tags = null;
            try
            {
                tags = _lastFmMusicInfoStore.GetRelatedTags(tag);
            }
            catch (Exception e)
            {
                ErrorLoggingManager.Instance.LogError(e);
                return new List<RankedItem<Genre>>();
            }
            return _genreManager.MatchTags(application, tags);
        }

        public async Task<List<RankedItem<ExtendedTrack>>> GetExtendedTracksForTag(Genre genre, string regionCode, bool ignoreCache = false)
        {
            // Tracks are served from cache only when the list is non-empty and the Redis flag
            // shows a fetch within the flag's lifetime.
            var extendedTracks = _cacheProvider.FetchExtendedTopTracksForTag(genre.LastFMTag);
            bool hasFetched = GetHasFetchedTracksForTag(genre.LastFMTag);
            // With Redis unreachable the flag reads as false, so every call rebuilds the tag's
            // tracks from Last.fm and Spotify.
            if (extendedTracks == null || !extendedTracks.Any() || !hasFetched)
            {
                // ignoreCache applies only to the Last.fm tag list here; the cached extended
                // tracks are bypassed whenever this branch runs anyway.
                var topTracks = await GetTopTracksForTagAsync(genre.LastFMTag, ignoreCache);
                var allResults = await GetGroupedExtendedTrackAsync(topTracks);

                _cacheProvider.CacheExtendedTopTracksForTag(genre.LastFMTag, allResults);
                SetHasFetchedTracksForTag(genre.LastFMTag);

                // Expands each group into its Spotify tracks, keeps those playable in the region,
                // removes duplicates by MBID (first wins), and ranks by the Last.fm weight.
                return allResults.SelectMany(groupedExtendedTrack => groupedExtendedTrack.SpotifyTracks, (groupedExtendedTrack, spotifyTrack) => new { groupedExtendedTrack, spotifyTrack })
                                 .Where(track => IsInTerritory(track.spotifyTrack, regionCode)).DistinctBy(t => t.groupedExtendedTrack.MBID)
                                 .Select(track => new RankedItem<ExtendedTrack>(track.groupedExtendedTrack.ExtendedTrack, track.groupedExtendedTrack.Track.Weight)).ToList();
            }

            // The cache path filters on the ExtendedTrack's territories rather than the rebuilt
            // Spotify track's markets, and is otherwise the same as the fresh path.
            return extendedTracks.Where(t => IsInTerritory(t.ExtendedTrack, regionCode)).DistinctBy(t => t.MBID).Select(t => new RankedItem<ExtendedTrack>(t.ExtendedTrack, t.Track.Weight)).ToList();
        }

        private bool GetHasFetchedTracksForTag(string tag)
        {
            // Checks that the connection serving the given key is up; when it is not, the tag
            // counts as never fetched.
            if ((_redisDatabase as IDatabaseAsync).IsConnected("IsConnected"))
            {
                // Lowercasing makes "Rock" and "rock" share one flag.
                string castKey = $"{"HasFetchedTracksForTag"}:{tag.ToLowerInvariant()}";
                return _redisDatabase.KeyExists(castKey);
            }
            return false;
        }

        private void SetHasFetchedTracksForTag(string tag)
        {
            if ((_redisDatabase as IDatabaseAsync).IsConnected("IsConnected"))
            {
                string castKey = $"{"HasFetchedTracksForTag"}:{tag.ToLowerInvariant()}";
                // The flag expires after two days; after that, the next call refetches the tag's
                // tracks and overwrites the cached list.
                _redisDatabase.StringSet(castKey, "1", TimeSpan.FromDays(2));
            }
        }
    }
}
