/*
 * Supplies the Swagger description for the Apple Music search route, tied to the route named
 * GetAppleMusicSearchResults in AppleMusicSearchModule.
 */
using Nancy.Metadata.Modules;
using Nancy.Metadata.Swagger.Core;
using Nancy.Metadata.Swagger.Fluent;

namespace Sony.Norraro.AdminAPI.Modules.AppleMusic
{
    public class AppleMusicSearchMetadataModule : MetadataModule<SwaggerRouteMetadata>
    {
        public AppleMusicSearchMetadataModule()
        {
            // limit is documented as a string; the handler parses it to an int with 10 as the
            // fallback, matching the default stated here.
            Describe["GetAppleMusicSearchResults"] = description => new SwaggerRouteMetadata(description)
                .With(c => c
                    .WithDescription("Search for all apple music playlists and users.", "Apple Music Search")
                    .WithRequestParameter("search", "string", null, true, "Search term", "query")
                    .WithRequestParameter("limit", "string", null, false, "Number of search results to return, default 10", "query")
                    .WithDefaultResponse<SearchResultViewModel>()
                );
        }
    }
}
