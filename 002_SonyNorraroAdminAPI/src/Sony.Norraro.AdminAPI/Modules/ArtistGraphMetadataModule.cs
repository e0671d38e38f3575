/*
 * Documents the artist follower graph route for Swagger under the "Artist graphs" tag. It requires
 * an artistUri query parameter and takes optional start and end dates, and its response is shaped
 * as FollowersGraphViewModel.
 */
using Nancy.Metadata.Modules;
using Nancy.Metadata.Swagger.Core;
using Nancy.Metadata.Swagger.Fluent;
using Sony.Norraro.AdminAPI.ViewModels.Graph;

namespace Sony.Norraro.AdminAPI.Modules
{
    public class ArtistGraphMetadataModule : MetadataModule<SwaggerRouteMetadata>
    {
        public ArtistGraphMetadataModule()
        {
            // A shared tag keeps any further artist graph entries in the same Swagger group.
            const string tag = "Artist graphs";
            // The defaults stated here, 30 days ago and today, are the fallbacks ArtistGraphModule
            // applies when a date is missing or unparsable.
            Describe["ArtistFollowersGraph"] =
                description =>
                    new SwaggerRouteMetadata(description)
                        .With(c => c.WithDescription("Get the number of followers for the artist during the specified time period", tag)
                                .WithRequestParameter("artistUri", "string", null, true, "Spotify uri for the artist", "query")
                                .WithRequestParameter("startDate", "string", null, false, "Startdate of entries, default 30 days ago if not specified", "query")
                                .WithRequestParameter("endDate", "string", null, false, "Enddate of entries, default today if not specified", "query")
                                .WithDefaultResponse<FollowersGraphViewModel>());
        }
    }
}
