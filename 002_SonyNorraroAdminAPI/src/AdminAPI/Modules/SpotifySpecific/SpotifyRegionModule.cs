/*
 * Exposes HTTP routes to list, add and delete Spotify regions, each an async Nancy route (the true
 * flag) that awaits one SpotifyRegionManager call. Add lowercases the region before storing and
 * returns it; delete passes the region through as received.
 */
using Nancy;
using Nancy.ModelBinding;
using Nancy.Extensions;
using Sony.Norraro.Applications;
using Sony.Norraro.Contracts.Entities;
using Sony.Norraro.Core.SpotifyRegion;
using Sony.Norraro.Tasks;
using Sony.Norraro.Utility;
using Sony.Norraro.Utility.Extensions;
using System;
using System.Net.Http;

namespace Sony.Norraro.AdminAPI.Modules.SpotifySpecific
{
    public class SpotifyRegionModule : BaseModule
    {
        public SpotifyRegionModule(SpotifyRegionManager spotifyRegionManager, ApplicationInstanceManager applicationInstanceManager)
            : base(applicationInstanceManager, null)
        {
            Get["GetSpotifyRegions", "/spotifyRegions", true] = async (parameters, cx) =>
            {
                var regions = await spotifyRegionManager.GetAvailableRegionsAsync();

                return Response.AsJson(regions);
            };

            Put["AddSpotifyRegion", "/spotifyRegions/{region}", true] = async (parameters, cx) =>
            {
                string region = parameters.region;

                // A blank or whitespace-only region returns 400 before the manager is called.
                if (string.IsNullOrWhiteSpace(region))
                    return HttpStatusCode.BadRequest;

                // Normalises case so PUT /spotifyRegions/SE stores and returns "se".
                region = region.ToLowerInvariant();

                await spotifyRegionManager.AddRegionAsync(region);

                return Response.AsJson(region);
            };

            Delete["DeleteSpotifyRegion", "/spotifyRegions/{region}", true] = async (parameters, cx) =>
            {
                string region = parameters.region;

                if (string.IsNullOrWhiteSpace(region))
                    return HttpStatusCode.BadRequest;

                await spotifyRegionManager.DeleteRegionAsync(region);

                // Success answers 204 with no body, not the deleted value.
                return HttpStatusCode.NoContent;
            };
        }
    }
}
