using System.Threading.Tasks;

namespace Sony.Norraro.Contracts.Abstractions
{
    public interface ICDNCacheManager
    {
        /// <summary>
        /// Invalidates the CDN cache for a specific URL.
        /// </summary>
        /// <param name="url">
        /// The URL to purge.
        /// </param>
        /// <param name="softPurge">
        /// Whether this is a soft purge meaning existing cached content can be served whilst the CDN fetches a new copy from origin.
        /// </param>
        /// <returns></returns>
        Task PurgeUrlAsync(string url, bool softPurge);
        /// <summary>
        /// Invalidates the CDN cache for a specific key.
        /// </summary>
        /// <param name="key">
        /// The key to purge.
        /// </param>
        /// <param name="softPurge">
        /// Whether this is a soft purge meaning existing cached content can be served whilst the CDN fetches a new copy from origin.
        /// </param>
        /// <returns></returns>
        Task PurgeKeyAsync(string key, bool softPurge);
        /// <summary>
        /// Invalidates the CDN cache for all TopList endpoints.
        /// </summary>
        Task PurgeTopListEndpointsAsync();
        /// <summary>
        /// Invalidates the CDN cache for all Playlist endpoints.
        /// </summary>
        Task PurgePlaylistEndpointsAsync();
        /// <summary>
        /// Invalidates the CDN cache for all PlaylistCategory endpoints.
        /// </summary>
        Task PurgePlaylistCategoryEndpointsAsync();
        /// <summary>
        /// Invalidates the CDN cache for all PromotedTracks endpoints.
        /// </summary>
        Task PurgePromotedTracksEndpointsAsync();
        /// <summary>
        /// Invalidates the CDN cache for all Release endpoints.
        /// </summary>
        Task PurgeReleaseEndpointsAsync();
        /// <summary>
        /// Invalidates the CDN cache for all search endpoints.
        /// </summary>
        Task PurgeSearchEndpointsAsync();
        /// <summary>
        /// Invalidates the CDN cache for all Regions endpoints.
        /// </summary> 
        Task PurgeRegionsEndpointsAsync();
    }
}
