/*
 * Builds the Swagger description of one route: a summary with its tag, four query-string
 * parameters and the view model returned by default. It only declares documentation; nothing here
 * reads or checks request values.
 */
using Nancy.Metadata.Modules;
using Nancy.Metadata.Swagger.Core;
using Sony.Norraro.AdminAPI.Modules.MostPlaylistedTracks.ViewModels;
using static Nancy.Metadata.Swagger.Fluent.SwaggerEndpointInfoExtensions;
using static Nancy.Metadata.Swagger.Fluent.SwaggerRouteMetadataExtensions;

namespace Sony.Norraro.AdminAPI.Modules.MostPlaylistedTracks {

    public class MostPlaylistedTracksMetadataModule : MetadataModule<SwaggerRouteMetadata> {

        public MostPlaylistedTracksMetadataModule() {
            // The key must match the route's Name in its module for this metadata to attach. All
            // four parameters are marked not required, and the timePeriod options 3, 7, 30 and 90
            // are only listed, not enforced.
            Describe["MostPlaylistedTrack"] = _ => new SwaggerRouteMetadata(_).With(c => c
            .WithDescription("Get the tracks which are in most playlists or most added recently ", new string[] { "Most playlisted track" })
            .WithRequestParameter("trackReleaseType", "string", null, false, "Type of tracks, frontline/catalog or both", "query")
            .WithRequestParameter("timePeriod", "string", null, false, "Adds made in which timeperiod. Available options are 3, 7, 30, 90", "query")
            .WithRequestParameter("countryCode", "string", null, false, "Only include playlists with specified countryCode", "query")
            .WithRequestParameter("buzzCategoryId", "string", null, false, "Only include playlists with specified buzzCategoryId", "query")
            .WithDefaultResponse<MostPlaylistedTracksViewModel>());
        }
    }
}
