/*
 * Maps the cache operations onto a DistributedCacheHandler, which does all the storing. Each kind
 * of data has its own private key builder. A Cache method writes under that key, and the matching
 * Fetch method reads back under the same key. Keys join a prefix, the full name of the stored
 * type, a version number and usually the lowercased name, so editing any key builder makes earlier
 * entries unreachable. Fetch methods cast with `as`, so a miss and an entry of another type both
 * come back as null. Batch fetches call the single-item fetch for each name and keep only the
 * hits.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Sony.Norraro.Contracts.Definitions;
using Sony.Norraro.Contracts.Entities;
using Sony.Norraro.Contracts.Entities.Genre;
using Sony.Norraro.DistributedCaching;
using Sony.Norraro.Utility.Extensions;

namespace Sony.Norraro.PlaylistGeneration.Caching
{
    public class DistributedCacheProvider : ICacheProvider
    {
        /// <summary>
        /// The only state in the class. Every read and write goes through this handler.
        /// </summary>
        private readonly DistributedCacheHandler _distributedCacheHandler;

        public DistributedCacheProvider(DistributedCacheHandler distributedCacheHandler)
        {
            _distributedCacheHandler = distributedCacheHandler;
        }

        /// <summary>
        /// For "Radiohead" this gives "Norraro.Artist:" + the type's full name + ":1radiohead". The
        /// version digit runs straight into the name. Lowercasing makes "Radiohead" and "RADIOHEAD"
        /// share one entry. CacheArtist, FetchArtistFromCache and FetchArtistsFromCacheAsync all
        /// depend on this one builder.
        /// </summary>
        private string GetArtistCacheKey(string artistName)
        {
            return "Norraro.Artist:" + typeof(Artist) + ":" + 1 + artistName.ToLowerInvariant();
        }

        /// <summary>
        /// Keyed only by artist.Name, so two Artist objects with the same name share the entry. A
        /// null Name throws at ToLowerInvariant.
        /// </summary>
        private string GetTopTracksCacheKey(Artist artist)
        {
            return "Norraro.TopTracks:" + typeof(Track) + ":" + 1 + ":" + artist.Name.ToLowerInvariant();
        }

        /// <summary>
        /// Puts "1.2" after the prefix and "1:" after the type name. CacheSimilarArtists passes
        /// artist.Name and FetchSimilarArtistsFromCache passes a plain string, so both must spell
        /// the artist the same way apart from case.
        /// </summary>
        private string GetSimilarArtistsCacheKey(string artistName)
        {
            return "Norraro.SimilarArtists:1.2:" + typeof(SimilarArtistMatch) + "1:" + artistName.ToLowerInvariant();
        }

        private string GetArtistGenreCacheKey(Application application, Artist artist)
        {
            // Includes application.ID, so one artist keeps separate genre matches for each
            // application.
            return "Norraro.ArtistGenres:" + typeof(GenreMatch) + ":" + 1 + ":" + application.ID + ":" + artist.Name.ToLowerInvariant();
        }

        private string GetGenreArtistsCacheKey(Genre genre)
        {
            return "Norraro.GenreArtists:" + typeof(SimilarArtistMatch) + ":" + 1 + ":" + genre.Name.ToLowerInvariant();
        }

        private string GetArtistTagsCacheKey(string artistName)
        {
            return "Norraro.ArtistTags:" + typeof(Tag) + ":" + 1 + ":" + artistName.ToLowerInvariant();
        }

		/// <summary>
		/// Accepts any IEnumerable&lt;SimilarArtistMatch&gt;, drops matches whose Artist is null
		/// and returns a new list. A cached empty list comes back empty rather than null, so
		/// callers can tell "cached as empty" from "not cached".
		/// </summary>
		public List<SimilarArtistMatch> FetchSimilarArtistsFromCache(string artistName)
		{
			var cachedItem = _distributedCacheHandler.Get(GetSimilarArtistsCacheKey(artistName)) as IEnumerable<SimilarArtistMatch>;

			if (cachedItem != null)
			{
				return cachedItem.Where(a => a.Artist != null).ToList();
			}

			return null;
		}

        public void CacheSimilarArtists(Artist artist, List<SimilarArtistMatch> similarArtists)
        {
            _distributedCacheHandler.Put(GetSimilarArtistsCacheKey(artist.Name), similarArtists);
        }

        public Track CacheTrack(Track track)
        {
            return null;
        }

        public Track FetchTrackFromCache(string artistName, string title)
        {
            return null;
        }


        public void CacheArtist(Artist artist)
        {
            _distributedCacheHandler.Put(GetArtistCacheKey(artist.Name), artist);
        }

        public Artist FetchArtistFromCache(string artistName)
        {
            return _distributedCacheHandler.Get(GetArtistCacheKey(artistName)) as Artist;
        }

        /// <summary>
        /// Names are looked up one after another and nothing is awaited, so the returned task is
        /// already complete. Misses are skipped, so the result can be shorter than artistNames. A
        /// repeated name yields the artist twice. ConcurrentBag does not promise order, so the list
        /// need not follow the input order.
        /// </summary>
        public async Task<List<Artist>> FetchArtistsFromCacheAsync(List<string> artistNames)
        {
            var allArtists = new ConcurrentBag<Artist>();
            foreach (var artistName in artistNames)
            {
                var artist = _distributedCacheHandler.Get(GetArtistCacheKey(artistName)) as Artist;
                if (artist != null)
                {
                    allArtists.Add(artist);
                }
            }

            return allArtists.ToList();
        }

        public void CacheTopTracks(Artist artist, IEnumerable<Track> tracks)
        {            
            // ToList runs the sequence once here, so a deferred query is stored as its items
            // rather than re-evaluated later.
            _distributedCacheHandler.Put(GetTopTracksCacheKey(artist), tracks.ToList());
        }

        public void CacheGenreMatch(Application application, Artist artist, IEnumerable<GenreMatch> genres)
        {
            _distributedCacheHandler.Put(GetArtistGenreCacheKey(application, artist), genres.ToList());
        }

        /// <summary>
        /// The parameter named artistName is an Artist. The key uses its Name together with
        /// application.ID.
        /// </summary>
        public List<GenreMatch> FetchGenreMatchFromCache(Application application, Artist artistName)
        {
            return _distributedCacheHandler.Get(GetArtistGenreCacheKey(application, artistName)) as List<GenreMatch>;
        }

        public async Task<Dictionary<string, List<Tag>>> FetchArtistsTagsFromCacheAsync(List<string> artists)
        {
            var allArtistTags = new ConcurrentDictionary<string, List<Tag>>();

            // Each name goes through FetchArtistTagsFromCacheAsync, with 4 passed to ForEachAsync.
            // Only hits are added, so the result keys are the subset of names found. Keys are kept
            // as given, not lowercased. If a name repeats, TryAdd keeps whichever list lands
            // first.
            await artists.ForEachAsync(4, async artist =>
            {
                var tags = await FetchArtistTagsFromCacheAsync(artist);

                if (tags != null)
                {
                    allArtistTags.TryAdd(artist, tags);
                }
            });

            return allArtistTags.ToDictionary(k => k.Key, v => v.Value);
        }

        public void CacheGenreArtists(Genre genre, IEnumerable<SimilarArtistMatch> artists)
        {
            _distributedCacheHandler.Put(GetGenreArtistsCacheKey(genre), artists.ToList());
        }

        public List<SimilarArtistMatch> FetchGenreArtists(Genre genre)
        {
            return _distributedCacheHandler.Get(GetGenreArtistsCacheKey(genre)) as List<SimilarArtistMatch>;
        }

        public void CacheArtistTags(string artist, List<Tag> tags)
        {
            _distributedCacheHandler.Put(GetArtistTagsCacheKey(artist), tags);
        }

        /// <summary>
        /// Nothing is awaited, so the task completes at once. The result is null on a miss or when
        /// the stored value is not a List&lt;Tag&gt;.
        /// </summary>
        public async Task<List<Tag>> FetchArtistTagsFromCacheAsync(string artist)
        {
			var cachedArtistTags = _distributedCacheHandler.Get(GetArtistTagsCacheKey(artist)) as List<Tag>;

			return cachedArtistTags;
		}

        public string GetCacheProviderName()
        {
            return "GalnoNo.PlaylistGeneration.Caching.DistributedCacheProvider";
        }

        public async Task<List<RankedItem<Track>>> FetchTopTrackForTagAsync(string tag)
        {
            var trackCacheKey = GetTopTracksForTagCacheKey(tag);
            
            return _distributedCacheHandler.Get(trackCacheKey) as List<RankedItem<Track>>;
        }

		/// <summary>
		/// For tag "Rock" the key ends in ":1:rock", so tag lookups ignore case.
		/// </summary>
		private static string GetTopTracksForTagCacheKey(string tag)
		{
			return "Norraro.TopTracksForTag:" + typeof(RankedItem<Track>) + ":" + 1 + ":" + tag.ToLowerInvariant();
		}

		public async Task CacheTopTrackForTagAsync(string tag, List<RankedItem<Track>> topTracks)
        {
			var trackCacheKey = GetTopTracksForTagCacheKey(tag);

            _distributedCacheHandler.Put(trackCacheKey, topTracks);
        }

        public async Task CacheTrackTagsAsync(Track track, List<Tag> tags)
        {
			// Written with PutList and read back with GetList in FetchTrackTagsFromCacheAsync.
			// Most other entries here use Put and Get.
			_distributedCacheHandler.PutList(GetTrackTagsCacheKey(track), tags);
        }


        public async Task<List<Tag>> FetchTrackTagsFromCacheAsync(Track track)
        {
			var cachedContent = _distributedCacheHandler.GetList<Tag>(GetTrackTagsCacheKey(track));

			return cachedContent;
		}

        public async Task<Dictionary<string, List<ExtendedTrack>>> FetchExtendedTopTracksForArtistsAsync(List<string> artists, ServiceType serviceType)
        {
            var allArtistTracks = new ConcurrentDictionary<string, List<ExtendedTrack>>();

            // Follows the same pattern as FetchArtistsTagsFromCacheAsync, with 5 passed to
            // ForEachAsync. Artists with no cached tracks for this serviceType are left out of the
            // dictionary.
            await artists.ForEachAsync(5, async artist =>
            {
                var tracks = await FetchExtendedTopTracksForArtistAsync(artist, serviceType);

                if (tracks != null)
                {
                    allArtistTracks.TryAdd(artist, tracks);
                }
            });

            return allArtistTracks.ToDictionary(k => k.Key, v => v.Value);
        }

        /// <summary>
        /// Neither name is lowercased, so "Muse" and "muse" give different keys for the same track
        /// title.
        /// </summary>
        private static string GetTrackTagsCacheKey(Track track)
        {
            return "Norraro.TrackTags:" + typeof(Tag) + ":" + 1 + ":" + track.ArtistName + ":" + track.Name;
        }

        public Task<List<ExtendedTrack>> FetchExtendedTopTracksForArtistAsync(string artistName, ServiceType serviceType)
        {
			var cachedContent = _distributedCacheHandler.GetList<ExtendedTrack>(GetExtendedTopTracksForArtistCacheKey(artistName, serviceType));

			// Wraps the GetList result in an already-completed task. Null or an empty list passes
			// through unchanged.
			return Task.FromResult(cachedContent);
		}

        public async Task CacheExtendedTopTracksForArtistAsync(string artistName, List<ExtendedTrack> tracks, ServiceType serviceType)
        {
			_distributedCacheHandler.PutList(GetExtendedTopTracksForArtistCacheKey(artistName, serviceType), tracks);
        }

        private static string GetExtendedTopTracksForArtistCacheKey(string artistName, ServiceType serviceType)
        {
            // Uses version 6 and appends the string form of serviceType, so one artist has a
            // separate entry for each service type.
            return "Norraro.ExtendedTopTracksForArtist:" + typeof(ExtendedTrack) + ":" + 6 + ":" + artistName.ToLowerInvariant() + ":" + serviceType;
        }
        #region Implementation of ICacheProvider

        public void CacheExtendedTopTracksForTag(string tag, List<Data.GroupedExtendedTrack> groupedExtendedTracks)
        {
            //No implementation
        }

        public List<Data.GroupedExtendedTrack> FetchExtendedTopTracksForTag(string tag)
        {
            return null; //No implementation
        }

        #endregion
	}
}
