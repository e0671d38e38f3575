/*
 * Supplies Swagger documentation for three Spotify region routes, registering one description per
 * route name in the Describe table inherited from the metadata module. Each entry builds a
 * SwaggerRouteMetadata with a summary, the shared tag and, where needed, the request parameter and
 * response type.
 */
using System.Collections.Generic;
using Nancy;
using Nancy.Metadata.Modules;
using Nancy.Metadata.Swagger.Core;
using Nancy.Metadata.Swagger.Fluent;

namespace Sony.Norraro.AdminAPI.Modules.SpotifySpecific
{
	public class SpotifyRegionMetadataModule : MetadataModule<SwaggerRouteMetadata>
	{
	    public SpotifyRegionMetadataModule()
		{
            {
                // Every entry passes this tag, so the three routes appear together under one
                // group.
                const string tag = "Spotify Regions";

                // Documents the response body as a list of strings.
                Describe["GetSpotifyRegions"] = description => new SwaggerRouteMetadata(description).With(c => c
                    .WithDescription($"Get all Spotify regions", new[] { tag })
                    .WithDefaultResponse<List<string>>());

                // Declares a single string parameter named region.
                Describe["AddSpotifyRegion"] = description => new SwaggerRouteMetadata(description).With(c => c
                    .WithDescription($"Add Spotify region", new[] { tag })
                    .WithRequestParameter("region", "string", description: "Spotify region")
                    .WithDefaultResponse<string>());

                // Only this route declares its 204 No Content response explicitly instead of a
                // default response type.
                Describe["DeleteSpotifyRegion"] = description => new SwaggerRouteMetadata(description).With(c => c
                    .WithDescription($"Delete Spotify region", new[] { tag })
                    .WithRequestParameter("region", "string", description: "Spotify region")
                    .WithResponse(HttpStatusCode.NoContent, "Spotify Region deleted"));


            }
		}
	}
}
