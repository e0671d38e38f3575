/*
 * Publishes Swagger documentation for the three starred-content routes: listing a user's starred
 * tracks, starring content and removing a star. Each entry is keyed by route name and builds a
 * SwaggerRouteMetadata from the route's own description, adding parameters and response codes
 * through fluent calls. The shared tag groups all three under one heading in the generated docs.
 * Every entry declares userId as a required path parameter.
 */
using Nancy;
using Nancy.Metadata.Swagger.Fluent;
using Sony.Norraro.Contracts.Entities;

namespace Sony.Norraro.AdminAPI.Modules
{
    public class StarredTrackMetadataModule : Nancy.Metadata.Modules.MetadataModule<Nancy.Metadata.Swagger.Core.SwaggerRouteMetadata>
    {
        public StarredTrackMetadataModule()
        {
            var tag = "Starred Content";

            // Limit and offset are optional query strings, and the default response is one page of
            // StarredTrackViewModel items wrapped in PaginatedContent.
            Describe["GetStarredTracks"] = description => new Nancy.Metadata.Swagger.Core.SwaggerRouteMetadata(description)
               .With(c =>
               {
                   c.WithDescription("Get starred content for user.", tag)
                        .WithRequestParameter("userId", "string", null, true, "User id", "path")
                        .WithRequestParameter("limit", "string", null, false, "Limit", "query")
                        .WithRequestParameter("offset", "string", null, false, "Offset", "query")
                        .WithDefaultResponse<PaginatedContent<StarredTrackViewModel>>();

                   return c;
               });

            // The request body is a required StarredTrackPostObject, and success is documented as
            // 202 Accepted.
            Describe["AddStarredTrack"] = description => new Nancy.Metadata.Swagger.Core.SwaggerRouteMetadata(description)
               .With(c =>
               {
                   c.WithDescription("Get search result history for user.", tag)
                        .WithRequestParameter("userId", "string", null, true, "User id", "path")
                        .WithRequestModel<StarredTrackPostObject>("body", null, true, "body")
                        .WithResponse(HttpStatusCode.BadRequest, "Missing content or user id")
                        .WithResponse(HttpStatusCode.Accepted, "The content has been starred");

                   return c;
               });

            // The content to unstar is named by a required uri query parameter rather than a body,
            // and success is documented as 204 No Content.
            Describe["DeleteStarredTrack"] = description => new Nancy.Metadata.Swagger.Core.SwaggerRouteMetadata(description)
               .With(c =>
               {
                   c.WithDescription("Remove the content as starred for the user", tag)
                        .WithRequestParameter("userId", "string", null, true, "User id", "path")
                        .WithRequestParameter("uri", "string", null, true, "Uri of content", "query")
                        .WithResponse(HttpStatusCode.BadRequest, "Missing content or user id")
                        .WithResponse(HttpStatusCode.NoContent, "The content is no longer starred");

                   return c;
               });
        }
    }
}
