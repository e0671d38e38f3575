/*
 * Attaches Swagger documentation to the graph route for track playlist adds: a description, a
 * required isrc query parameter, optional startDate and endDate, the graph view model as the
 * default response and a 400 response. Nancy calls the Describe lambda with the route's
 * description when it builds the metadata.
 */
using Nancy.Metadata.Modules;
using Nancy.Metadata.Swagger;
using Nancy.Metadata.Swagger.Core;
using Nancy.Metadata.Swagger.Fluent;
using Nancy.Metadata.Swagger.Model;
using Nancy.Routing;
using Sony.Norraro.AdminAPI.ViewModels.Graph;
using Sony.Norraro.AdminAPI.Modules.TrackPlaylistAdds.ViewModels;
using Nancy;

namespace Sony.Norraro.AdminAPI.Modules.TrackPlaylistAdds
{
    public class TrackPlaylistAddsGraphMetadataModule : MetadataModule<SwaggerRouteMetadata>
    {
        public TrackPlaylistAddsGraphMetadataModule()
        {
            // The key equals the route name registered in TrackPlaylistAddsGraphModule, since
            // Nancy pairs metadata with routes by name; the date defaults described here mirror
            // that handler's fallbacks.
            Describe["TrackPlaylistAddsGraph"]= 
                description => new SwaggerRouteMetadata(description).With(c =>
                    c.WithDescription("Get the number of track adds in playlists of time for the specified track", "Track playlist adds")
                        .WithRequestParameter("isrc", "string", required: true, description: "ISRC for the track")
                        .WithRequestParameter("startDate", "string", description:"StartDate of date period, default 30 days")
                        .WithRequestParameter("endDate", "string", description:"EndDate of date period, default today.")
                        .WithDefaultResponse<GraphViewModel<TrackPlaylistAddsSeriesViewModel>>()
                        .WithResponse(HttpStatusCode.BadRequest, "Missing isrc")
                );
        }
    }
}
