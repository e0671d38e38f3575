using System.Collections.Generic;
using System.Threading.Tasks;
using Sony.Norraro.Contracts.Definitions;
using Sony.Norraro.Contracts.Entities;

namespace Sony.Norraro.Contracts.Abstractions
{
    public interface ISonyMusicManager
    {
        /// <summary>
        /// Determines whether a list of tracks are Sony by ISRC.
        /// </summary>
        /// <param name="ISRCs">
        /// The list of ISRCs to verify.
        /// </param>
        /// <param name="market">
        /// The market to query.
        /// </param>
        /// <returns>
        /// List of <see cref="string"/>.
        /// </returns>
        Task<IEnumerable<string>> IsSonyTracksAsync(List<string> ISRCs, string market = null);

        /// <summary>
        /// Determines whether a list of tracks are Sony by ISRC.
        /// </summary>
        /// <param name="ISRCs">
        /// The list of ISRCs to verify.
        /// </param>
        /// <returns>
        /// List of <see cref="IsSonyInfo"/>
        /// </returns>
        Task<IEnumerable<IsSonyInfo>> GetSonyTrackMarketsAsync(List<string> ISRCs);

        /// <summary>
        /// Determines whether a list of albums are Sony by UPC.
        /// </summary>
        /// <param name="UPCs">
        /// The UPCs to verify.
        /// </param>
        /// <param name="musicService">
        /// The music service.
        /// </param>
        /// <param name="market">
        /// The market.
        /// </param>
        /// <returns>
        /// List of <see cref="string"/>
        /// </returns>
        Task<List<string>> IsSonyAlbumAsync(List<string> UPCs, MusicService? musicService = null, string market = null);

        /// <summary>
        /// Determines whether a list of albums are Sony by UPC.
        /// </summary>
        /// <param name="UPCs">
        /// The UPCs to verify.
        /// </param>
        /// <param name="musicService">
        /// The music service.
        /// </param>
        /// <param name="market">
        /// The market.
        /// </param>
        /// <returns>
        /// Dictionary of <see cref="string"/> to <see cref="SpotifyAnalyticsAccount"/>
        /// </returns>
        Task<Dictionary<string, SpotifyAnalyticsAccount>> GetSonyAlbumAsync(IEnumerable<string> UPCs, MusicService musicService, string market);
    }
}
