/*
 * Supplies Swagger documentation for the Apple Music track demographics route, registered under
 * the route name GetAppleMusicAnalyticsTrackDemographics.
 */
using Nancy.Metadata.Modules;
using Nancy.Metadata.Swagger.Core;
using Nancy.Metadata.Swagger.Fluent;
using Sony.Norraro.AdminAPI.ViewModels.AppleMusic;
using Sony.Norraro.Contracts.Entities;

namespace Sony.Norraro.AdminAPI.Modules.AppleMusic
{
    public class AppleMusicTrackStreamsMetadataModule : MetadataModule<SwaggerRouteMetadata>
    {
        public AppleMusicTrackStreamsMetadataModule()
        {
            // Only isrc is required, and it may be repeated or given as comma-separated values.
            // The 30-day and today date defaults are stated only in the text, so the route handler
            // has to apply them. The documented response type is PaginatedContent of
            // AppleMusicPlaylistViewModel.
            Describe["GetAppleMusicAnalyticsTrackDemographics"] = description => new SwaggerRouteMetadata(description)
                .With(c => c
                    .WithDescription("Get demographics data.", "Apple Music track streams")
                    .WithRequestParameter("isrc", "string", null, true, "Isrc, possible to specify multiple parameters or comma separated values.", "query")
                    .WithRequestParameter("startDate", "string", null, false, "Start date of entries, default 30 days ago if not specified", "query")
                    .WithRequestParameter("endDate", "string", null, false, "End date of entries, default today if not specified", "query")
                    .WithRequestParameter("countryCode", "string", null, false, "Filter by country", "query")
                    .WithDefaultResponse<PaginatedContent<AppleMusicPlaylistViewModel>>()
                );

        }
    }
}
