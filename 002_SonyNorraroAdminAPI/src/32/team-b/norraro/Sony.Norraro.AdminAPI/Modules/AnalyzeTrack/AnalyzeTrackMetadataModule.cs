/*
 * Describes the popularity-history and top-list routes of AnalyzeTrackModule for Swagger. Each
 * entry is keyed by the route name given in that module's Get registration, so a rename in one
 * place must be repeated in the other.
 */
using Nancy;
using Nancy.Metadata.Modules;
using Nancy.Metadata.Swagger.Core;
using Nancy.Metadata.Swagger.Fluent;
using Nancy.Metadata.Swagger.Model;
using Sony.Norraro.Contracts.Entities;
using System.Collections.Generic;

namespace Sony.Norraro.AdminAPI.Modules.AnalyzeTrack
{
    public class AnalyzeTrackMetadataModule : MetadataModule<SwaggerRouteMetadata>
    {
        public AnalyzeTrackMetadataModule()
        {
            Describe["AnalyzeTrackPopularity"] = description => new SwaggerRouteMetadata(description)
                .With(c => c
                .WithDescription("Get the popularity history for the specified track", "Analyze Track")
                .WithRequestParameter("trackUri", "string", null, true, "Spotify Track Uri", "query")
                .WithDefaultResponse<List<SpotifyTrackPopularityLogValue>>()
                .WithResponse(HttpStatusCode.BadRequest, "Missing or invalid trackUri"));

            Describe["SpotifyTrackPopularityTopList"] = description => new SwaggerRouteMetadata(description)
                .With(c => c
                .WithDescription("Get the stored tracks with highest popularity.", "Analyze Track")
                .WithRequestParameter("date", "string", null, false, "Specify date, if not specified today is used.", "query")
                .WithDefaultResponse<List<AnalyzeTrackModule.SpotifyTrackPopularityViewModel>>());
        }
    }
}
