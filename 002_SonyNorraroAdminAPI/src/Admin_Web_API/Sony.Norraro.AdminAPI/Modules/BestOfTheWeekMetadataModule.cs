/*
 * Publishes Swagger documentation for three Best of the Week routes, keyed by route name, so the
 * generated spec can list their parameters and response types. Each entry stores a lambda that
 * wraps the route's description in a SwaggerRouteMetadata built through fluent calls.
 */
using Nancy.Metadata.Modules;
using Nancy.Metadata.Swagger.Core;
using Nancy.Metadata.Swagger.Fluent;
using Sony.Norraro.AdminAPI.ViewModels.BestOfTheWeek;
using Sony.Norraro.Contracts.Entities;
using System.Collections.Generic;

namespace Sony.Norraro.AdminAPI.Modules
{
    public class BestOfTheWeekMetadataModule : MetadataModule<SwaggerRouteMetadata>
    {
        public BestOfTheWeekMetadataModule()
        {
            // All three query parameters are optional strings: false marks them not required, and
            // default(string) is null, so no default value is advertised. The 100 and 0 defaults
            // appear only in the description text.
            Describe["GetAppleMusicTracksForFriday"] = description => new SwaggerRouteMetadata(description)
                        .With(c => c.WithDescription("Get tracklists for specified Friday with fallback to latest", "Best of the Week")
                        .WithRequestParameter("date", "string", default(string), false, "Date of Friday", "query")
                        .WithRequestParameter("limit", "string", default(string), false, "Pagination limit (default 100)", "query")
                        .WithRequestParameter("offset", "string", default(string), false, "Pagination offset (default 0)", "query")
                        .WithDefaultResponse<PaginatedContent<BestOfTheWeekTrackViewModel>>()
                        );

            // The response is documented as a plain list of Friday dates as strings.
            Describe["GetAllAvailableAppleMusicNewMusicFridays"] = description => new SwaggerRouteMetadata(description)
                        .With(c => c.WithDescription("Get all Fridays which have processed data associated with them", "Best of the Week")
                        .WithDefaultResponse<IList<string>>()
                        );

            Describe["GetAppleMusicPlaylists"] = description => new SwaggerRouteMetadata(description)
                        .With(c => c.WithDescription("Get playlist metadata for Best of the Week playlists", "Best of the Week")
                        .WithDefaultResponse<IEnumerable<BestOfTheWeekPlaylistViewModel>>()
                        );

        }
    }
}
