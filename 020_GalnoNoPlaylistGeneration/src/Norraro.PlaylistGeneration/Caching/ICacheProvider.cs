using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Sony.Norraro.Contracts.Definitions;
using Sony.Norraro.Contracts.Entities;
using Sony.Norraro.Contracts.Entities.Genre;
using Sony.Norraro.PlaylistGeneration.Data;

namespace Sony.Norraro.PlaylistGeneration.Caching
{
    public interface ICacheProvider
    {
        /// <summary>
        /// Gets the name of this cache provider.
        /// </summary>
        /// <returns></returns>
        string GetCacheProviderName();

        /// <summary>
        /// Fetches a set of similar artists for an artist from cache.
        /// </summary>
        /// <param name="artistName"></param>
        /// <returns></returns>
        List<SimilarArtistMatch> FetchSimilarArtistsFromCache(string artistName);

        /// <summary>
        /// Caches a set of similar artists for an artist.
        /// </summary>
        /// <param name="artist">An artist to cache similar artists for.</param>
        /// <param name="similarArtists">A set of similar artists to cache.</param>
        void CacheSimilarArtists(Contracts.Entities.Artist artist, List<SimilarArtistMatch> similarArtists);

        /// <summary>
        /// Caches an artist to the cache provider.
        /// </summary>
        /// <param name="artist">An artist to cache.</param>
        void CacheArtist(Contracts.Entities.Artist artist);

        /// <summary>
        /// Fetches an artist from the cache.
        /// </summary>
        /// <param name="artistName">An artist name to fetch from cache.</param>
        Contracts.Entities.Artist FetchArtistFromCache(string artistName);

        /// <summary>
        /// Fetches a selection of artists from cache.
        /// </summary>
        /// <param name="artistNames"></param>
        /// <returns></returns>
        Task<List<Contracts.Entities.Artist>> FetchArtistsFromCacheAsync(List<string> artistNames);

        /// <summary>
        /// Caches a list of genre matches for an artist.
        /// </summary>
        /// <param name="artist"></param>
        /// <param name="genres"></param>
        void CacheGenreMatch(Application application, Contracts.Entities.Artist artist, IEnumerable<GenreMatch> genres);

        /// <summary>
        /// Fetches a list of genre matches for an artist.
        /// </summary>
        /// <param name="application"></param>
        /// <param name="artistName"></param>
        /// <returns></returns>
        List<GenreMatch> FetchGenreMatchFromCache(Application application, Contracts.Entities.Artist artistName);

        /// <summary>
        /// Caches the tags for an artist.
        /// </summary>
        /// <param name="artist"></param>
        /// <param name="tags"></param>
        void CacheArtistTags(string artist, List<Tag> tags);

        /// <summary>
        /// Fetches a list of artist tags from cache.
        /// </summary>
        /// <param name="artist"></param>
        /// <returns></returns>
        Task<List<Tag>> FetchArtistTagsFromCacheAsync(string artist);

        /// <summary>
        /// Fetches a set of artist tags from cache.
        /// </summary>
        /// <param name="artists"></param>
        /// <returns></returns>
        Task<Dictionary<string, List<Tag>>> FetchArtistsTagsFromCacheAsync(List<string> artists);


        /// <summary>
        /// Caches a list of artists that are in a given genre.
        /// </summary>
        /// <param name="genre"></param>
        /// <param name="artists"></param>
        void CacheGenreArtists(Contracts.Entities.Genre.Genre genre, IEnumerable<SimilarArtistMatch> artists);

        /// <summary>
        /// Fetches the artists for a genre from cache.
        /// </summary>
        /// <param name="genre"></param>
        /// <returns></returns>
        List<SimilarArtistMatch> FetchGenreArtists(Contracts.Entities.Genre.Genre genre);

        /// <summary>
        /// Fetches a list of top tracks for a given tag
        /// </summary>
        /// <param name="tag"></param>
        /// <returns></returns>
        Task<List<RankedItem<Track>>> FetchTopTrackForTagAsync(string tag);

        /// <summary>
        /// Caches a set of top tracks for a given tag.
        /// </summary>
        /// <param name="tag"></param>
        /// <param name="topTracks"></param>
        /// <returns></returns>
        Task CacheTopTrackForTagAsync(string tag, List<RankedItem<Track>> topTracks);

        /// <summary>
        /// Caches tags for a track.
        /// </summary>
        /// <param name="track"></param>
        /// <param name="tags"></param>
        Task CacheTrackTagsAsync(Track track, List<Tag> tags);

        /// <summary>
        /// Fetches tags for a track that have been cached.
        /// </summary>
        /// <param name="track"></param>
        /// <returns></returns>
        Task<List<Tag>> FetchTrackTagsFromCacheAsync(Track track);

        /// <summary>
        /// Fetches extended tracks for a set of artists from cache.
        /// </summary>
        /// <param name="artists"></param>
        /// <param name="serviceType"></param>
        /// <returns></returns>
        Task<Dictionary<string, List<ExtendedTrack>>> FetchExtendedTopTracksForArtistsAsync(List<string> artists,
            ServiceType serviceType);

        /// <summary>
        /// Fetches extended tracks for an artist from cache.
        /// </summary>
        /// <param name="artistName"></param>
        /// <param name="serviceType"></param>
        /// <returns></returns>
        Task<List<ExtendedTrack>> FetchExtendedTopTracksForArtistAsync(string artistName, ServiceType serviceType);

        /// <summary>
        /// Caches extended tracks from an artist.
        /// </summary>
        /// <param name="artistName"></param>
        /// <param name="tracks"></param>
        /// <param name="serviceType"></param>
        Task CacheExtendedTopTracksForArtistAsync(string artistName, List<ExtendedTrack> tracks,
            ServiceType serviceType);

        /// <summary>
        /// Caches extended tracks from a tag.
        /// </summary>
        /// <param name="tag"></param>
        /// <param name="groupedExtendedTracks"></param>
        void CacheExtendedTopTracksForTag(string tag, List<GroupedExtendedTrack> groupedExtendedTracks);

        /// <summary>
        /// Fetches extended tracks for a tag from cache.
        /// </summary>
        /// <param name="tag"></param>
        /// <returns></returns>
        List<GroupedExtendedTrack> FetchExtendedTopTracksForTag(string tag);
    }
}
