/*
 * Supplies Swagger documentation for three Spotify search routes: a term search over playlists and
 * users, and reading and adding a user's search history. Each Describe entry is keyed by route
 * name and builds its metadata from the route description passed to its lambda.
 */
namespace Sony.Norraro.AdminAPI.Modules.SpotifySpecific
{
    using Nancy.Metadata.Modules;
    using Nancy.Metadata.Swagger.Core;
    using Nancy.Metadata.Swagger.Fluent;
    using Nancy.Metadata.Swagger.Model;
    using System.Collections.Generic;

    public class SpotifySearchMetadataModule : MetadataModule<SwaggerRouteMetadata>
    {
        public SpotifySearchMetadataModule()
        {
            // Shared tag so all three operations appear under one group in the generated Swagger
            // document.
            var tag = "Spotify search";

            // The search term is required, while limit is optional and declared as a string query
            // parameter, so the documentation shows no numeric type for it.
            Describe["GetSearchResults"] = description => new SwaggerRouteMetadata(description).With(
                c => c.WithDescription("Search for all playlists and users from simple search term.", tag).
                    WithRequestParameter("search", "string", null, true, "The search term to use.", "query").
                    WithRequestParameter("limit", "string", null, false, "Limits amount of search hits per type. ", "query").
                    WithDefaultResponse<SearchResultViewModel>()
            );

            Describe["GetSearchHistory"] = description => new SwaggerRouteMetadata(description).With(
                c => c.WithDescription("Get search result history for user.", tag).
                    WithRequestParameter("userId", "string", null, true, "The id for the user to get history for.", "query").
                    WithRequestParameter("limit", "string", null, false, "Limits amount of results. ", "query").
                    WithDefaultResponse<List<SearchHistoryItemViewModel>>()
            );

            // Besides the required userId query parameter, the selected result arrives as a
            // required body model; the documented response is a history list, the same type
            // GetSearchHistory returns.
            Describe["AddSearchHistory"] = description => new SwaggerRouteMetadata(description).With(
                c => c.WithDescription("Add new selected search result for user.", tag).
                    WithRequestParameter("userId", "string", null, true, "The id for the user to get history for.", "query").
                    WithRequestModel<SearchHistoryItemCreateModel>("body", "The selected search result and associated info", true, "body").
                    WithDefaultResponse<List<SearchHistoryItemViewModel>>()
            );
        }
    }
}
