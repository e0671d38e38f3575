/*
 * Implements ISonyMusicManager by forwarding each call straight to SonyMusicFactory, with no
 * caching, checks or changes to arguments or results. The calls cover lookups for tracks by ISRC
 * and albums by UPC, and the reading, setting and removing of IsSony overrides for an ISRC, either
 * per country code or globally. Optional arguments that are left out are forwarded as null, and
 * the factory decides what a null market or music service means.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Sony.Norraro.Contracts.Entities;
using Sony.Norraro.Contracts.Abstractions;
using Sony.Norraro.Contracts.Definitions;

namespace Sony.Norraro.Core.SonyMusic
{
    public class SonyMusicManager: ISonyMusicManager
    {
        private readonly SonyMusicFactory _factory;

        public SonyMusicManager(SonyMusicFactory factory)
        {
            _factory = factory;
        }

        /// <summary>
        /// A null market is forwarded as given to IsSonyTracksAsync.
        /// </summary>
        public async Task<IEnumerable<string>> IsSonyTracksAsync(List<string> ISRCs, string market = null)
        {
            return await _factory.IsSonyTracksAsync(ISRCs, market);
        }

        public async Task<IEnumerable<IsSonyInfo>> GetSonyTrackMarketsAsync(List<string> ISRCs)
        {
            return await _factory.GetSonyTrackMarketsAsync(ISRCs);
        }

        /// <summary>
        /// Forwards to IsSonyAlbumsAsync, whose name differs from this method's; musicService and
        /// market may both be null.
        /// </summary>
        public async Task<List<string>> IsSonyAlbumAsync(List<string> UPCs,MusicService? musicService=null, string market=null)
        {
            return await _factory.IsSonyAlbumsAsync(UPCs, musicService, market);
        }

        /// <summary>
        /// Here musicService and market are required, unlike in IsSonyAlbumAsync.
        /// </summary>
        public async Task<Dictionary<string, SpotifyAnalyticsAccount>> GetSonyAlbumAsync(IEnumerable<string> UPCs,MusicService musicService, string market)
        {
           return await _factory.GetSonyAlbumAsync(UPCs, musicService, market);
        }
        
        public async Task<Dictionary<string, bool>> GetIsSonyOverrideByIsrcAsync(IEnumerable<string> ISRCs, string market)
        {
            return await _factory.GetIsSonyOverrideByIsrcAsync(ISRCs, market);
        }

        public async Task<List<IsrcOverride>> GetIsSonyOverridesAsync()
        {
            return await _factory.GetIsSonyOverridesAsync();
        }

        public async Task SetIsSonyOverrideIsrcAsync(string ISRC, bool isSony, List<string> countryCodes)
        {
            // Sets the override only for the given country codes; SetGlobalIsSonyOverrideIsrcAsync
            // below takes no countries.
            await _factory.SetIsSonyOverrideIsrcAsync(ISRC, isSony, countryCodes);
        }

        public async Task SetGlobalIsSonyOverrideIsrcAsync(string ISRC, bool isSony)
        {
            await _factory.SetGlobalIsSonyOverrideIsrcAsync(ISRC, isSony);
        }

        public async Task RemoveIsSonyOverrideAsync(string ISRC, List<string> countryCodes)
        {
            // Forwards to RemoveIsSonyOverrideIsrcAsync; only the listed country codes are
            // affected.
            await _factory.RemoveIsSonyOverrideIsrcAsync(ISRC, countryCodes);
        }

        public async Task RemoveGlobalIsSonyOverrideAsync(string ISRC)
        {
            await _factory.RemoveGlobalIsSonyOverrideIsrcAsync(ISRC);
        }

        public async Task RemoveAllIsSonyOverridesForIsrcAsync(string ISRC)
        {
            // Unlike the two remove methods above, this takes only the ISRC and passes no country
            // codes.
            await _factory.RemoveAllIsSonyOverridesForIsrcAsync(ISRC);
        }
    }
}
