using System.Collections.Generic;
using System.Threading.Tasks;

namespace Sony.Norraro.Contracts.Abstractions
{
    public interface ISpotifyRegionManager
    {
        /// <summary>
        /// Gets a distinct list of regions where Spotify is available.
        /// </summary>
        /// <returns>The list of regions.</returns>
        Task<List<string>> GetAvailableRegionsAsync();
    }
}
