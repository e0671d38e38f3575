/*
 * Registers Swagger metadata for the season routes and tags every entry "Season" so that they
 * appear together in the generated docs. Each Describe entry is keyed by a route name, and that
 * key must match the Name of a route in the paired Nancy route module. Each entry sets only a
 * description and the tag. No parameters, request models or response types are declared, so the
 * Swagger output lists these routes without input or output schemas. The image routes come in
 * triples for each header image: a get, a get for the thumbnail, and a set.
 */
using Nancy.Metadata.Modules;
using Nancy.Metadata.Swagger.Core;
using Nancy.Metadata.Swagger.Fluent;
using Sony.Norraro.AdminAPI.ViewModels;

namespace Sony.Norraro.AdminAPI.Modules.PublicData
{
    /// <summary>
    /// Nancy.Metadata reads the Describe table filled in by the constructor when it generates
    /// documentation for the season routes.
    /// </summary>
    public class SeasonMetadataModule : MetadataModule<SwaggerRouteMetadata>
    {
        public SeasonMetadataModule()
        {
            // Every entry below passes this same tag, so renaming it moves the whole group to a
            // different Swagger section.
            const string tag = "Season";

            // The first seven entries cover season list, create, read, update and delete, plus
            // reading and setting the active season.
            this.Describe["GetSeasons"] = (desc) => new SwaggerRouteMetadata(desc).With(c => c.
                WithDescription("TODO", new[] { tag }));

            this.Describe["SetSpotifyReleasesSinglePlaylist"] = (desc) => new SwaggerRouteMetadata(desc).With(c => c.
                WithDescription("TODO", new[] { tag }));

            this.Describe["AddSeason"] = (desc) => new SwaggerRouteMetadata(desc).With(c => c.
                WithDescription("TODO", new[] { tag }));

            this.Describe["GetSingleSeason"] = (desc) => new SwaggerRouteMetadata(desc).With(c => c.
                WithDescription("TODO", new[] { tag }));

            this.Describe["UpdateSeason"] = (desc) => new SwaggerRouteMetadata(desc).With(c => c.
                WithDescription("TODO", new[] { tag }));

            this.Describe["DeleteSeason"] = (desc) => new SwaggerRouteMetadata(desc).With(c => c.
                WithDescription("TODO", new[] { tag }));

            this.Describe["GetActiveSeason"] = (desc) => new SwaggerRouteMetadata(desc).With(c => c.
                WithDescription("TODO", new[] { tag }));

            this.Describe["SetActiveSeason"] = (desc) => new SwaggerRouteMetadata(desc).With(c => c.
                WithDescription("TODO", new[] { tag }));

            // This starts the image triples for the plain header background. Each triple uses a
            // Get, GetThumbnail and Set name, and the same pattern repeats for the Start,
            // Playlist, Releases and HeaderPlaylist variants.
            this.Describe["GetSeasonHeaderBackgroundImage"] = (desc) => new SwaggerRouteMetadata(desc).With(c => c.
                WithDescription("TODO", new[] { tag }));

            this.Describe["GetSeasonHeaderBackgroundImageThumbnail"] = (desc) => new SwaggerRouteMetadata(desc).With(c => c.
                WithDescription("TODO", new[] { tag }));

            this.Describe["SetSeasonHeaderBackgroundImage"] = (desc) => new SwaggerRouteMetadata(desc).With(c => c.
                WithDescription("TODO", new[] { tag }));

            // Start-screen header background triple. It follows the same Get, thumbnail and Set
            // naming as the triple above it.
            this.Describe["GetSeasonHeaderStartBackgroundImage"] = (desc) => new SwaggerRouteMetadata(desc).With(c => c.
                WithDescription("TODO", new[] { tag }));

            this.Describe["GetSeasonHeaderStartBackgroundImageThumbnail"] = (desc) => new SwaggerRouteMetadata(desc).With(c => c.
                WithDescription("TODO", new[] { tag }));

            this.Describe["SetSeasonHeaderStartBackgroundImage"] = (desc) => new SwaggerRouteMetadata(desc).With(c => c.
                WithDescription("TODO", new[] { tag }));


            // Playlist header background triple. Keys must match the route names exactly, because
            // a key that matches no route leaves that route without a description.
            this.Describe["GetSeasonHeaderPlaylistBackgroundImage"] = (desc) => new SwaggerRouteMetadata(desc).With(c => c.
                WithDescription("TODO", new[] { tag }));

            this.Describe["GetSeasonHeaderPlaylistBackgroundImageThumbnail"] = (desc) => new SwaggerRouteMetadata(desc).With(c => c.
                WithDescription("TODO", new[] { tag }));

            this.Describe["SetSeasonHeaderPlaylistBackgroundImage"] = (desc) => new SwaggerRouteMetadata(desc).With(c => c.
                WithDescription("TODO", new[] { tag }));


            // Releases header background triple, described with the same placeholder text and tag
            // as every other entry here.
            this.Describe["GetSeasonHeaderReleasesBackgroundImage"] = (desc) => new SwaggerRouteMetadata(desc).With(c => c.
                WithDescription("TODO", new[] { tag }));

            this.Describe["GetSeasonHeaderReleasesBackgroundImageThumbnail"] = (desc) => new SwaggerRouteMetadata(desc).With(c => c.
                WithDescription("TODO", new[] { tag }));

            this.Describe["SetSeasonHeaderReleasesBackgroundImage"] = (desc) => new SwaggerRouteMetadata(desc).With(c => c.
                WithDescription("TODO", new[] { tag }));


            // The doubled "HeaderHeader" is part of the key and must stay exactly as the paired
            // route names it, or the lookup by name will not match.
            this.Describe["GetSeasonHeaderHeaderPlaylistBackgroundImage"] = (desc) => new SwaggerRouteMetadata(desc).With(c => c.
                WithDescription("TODO", new[] { tag }));

            this.Describe["GetSeasonHeaderHeaderPlaylistBackgroundImageThumbnail"] = (desc) => new SwaggerRouteMetadata(desc).With(c => c.
                WithDescription("TODO", new[] { tag }));

            // Last of the fifteen image entries, so the module registers twenty-two route
            // descriptions in all.
            this.Describe["SetSeasonHeaderHeaderPlaylistBackgroundImage"] = (desc) => new SwaggerRouteMetadata(desc).With(c => c.
                WithDescription("TODO", new[] { tag }));
        }
    }
}
