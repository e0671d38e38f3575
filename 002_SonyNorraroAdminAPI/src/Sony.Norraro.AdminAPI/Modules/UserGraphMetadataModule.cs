/*
 * Documents the user follower graph route for Swagger under the "User graphs" tag. It requires a
 * userUri query parameter and takes optional start and end dates, and its response is shaped as
 * FollowersGraphViewModel.
 */
using Nancy.Metadata.Modules;
using Nancy.Metadata.Swagger.Core;
using Nancy.Metadata.Swagger.Fluent;
using Sony.Norraro.AdminAPI.ViewModels.Graph;

namespace Sony.Norraro.AdminAPI.Modules
{
    public class UserGraphMetadataModule : MetadataModule<SwaggerRouteMetadata>
    {
        public UserGraphMetadataModule()
        {
            const string tag = "User graphs";
            // The dates are typed as strings here because the module parses them itself, with
            // fallbacks, rather than relying on model binding.
            Describe["UserFollowersGraph"] =
                description =>
                    new SwaggerRouteMetadata(description)
                        .With(c => c.WithDescription("Get the number of followers for the user during the specified time period", tag)
                                .WithRequestParameter("userUri", "string", null, true, "Spotify uri for the user", "query")
                                .WithRequestParameter("startDate", "string", null, false, "Start date of entries, default 30 days ago if not specified", "query")
                                .WithRequestParameter("endDate", "string", null, false, "End date of entries, default today if not specified", "query")
                                .WithDefaultResponse<FollowersGraphViewModel>());
        }
    }
}
