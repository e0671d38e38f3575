/*
 * Supplies Swagger documentation for the playlist image routes through Nancy.Metadata. Each
 * Describe entry, keyed by a route name, wraps the route description in a SwaggerRouteMetadata and
 * chains a summary, parameters and possible responses onto it. The keys must equal the names given
 * when the routes are registered, or the entry has nothing to attach to. Nothing here runs when a
 * request is handled or touches image data; it only shapes the generated documentation.
 */
using Nancy;
using Nancy.Metadata.Modules;
using Nancy.Metadata.Swagger.Fluent;
using Sony.Norraro.AdminAPI.ViewModels;
using S = Nancy.Metadata.Swagger.Core.SwaggerRouteMetadata;

namespace Sony.Norraro.AdminAPI.Modules.EditorialPlaylist
{
    /// <summary>
    /// Nancy.Metadata pairs a metadata module with its route module by class name, so renaming this
    /// class or the route module breaks the link.
    /// </summary>
    public class EditorialPlaylistImageMetadataModule : MetadataModule<S>
    {
        public EditorialPlaylistImageMetadataModule()
        {
            // One tag groups all seven image routes under a single Swagger section, so changing it
            // here moves them all.
            var tag = "Playlist Images";

            // The id parameter is passed with no format and true, which marks it required. The 200
            // body is a file stream, not a model, so it is described only in words.
            Describe["GetPlaylistImage"] = (desc) =>
                new S(desc).With(c => c
                    .WithDescription("Get the playlists image", tag)
                    .WithRequestParameter("id", "string", null, true)
                    .WithResponse(HttpStatusCode.OK, "File stream with image data")
                    .WithResponse(HttpStatusCode.BadRequest, "Invalid image id specified")
                    .WithResponse(HttpStatusCode.NotFound, "Playlist with id is not found"));

            // The thumbnail variant documents the same required id and the same three outcomes as
            // the full image route above.
            Describe["GetPlaylistImageThumbnail"] = (desc) =>
                new S(desc).With(c => c
                    .WithDescription("Get the playlists image thumbnail", tag)
                    .WithRequestParameter("id", "string", null, true)
                    .WithResponse(HttpStatusCode.OK, "File stream with image data")
                    .WithResponse(HttpStatusCode.BadRequest, "Invalid image id specified")
                    .WithResponse(HttpStatusCode.NotFound, "Olaylist with id is not found"));

            // id uses the parameter defaults. The extra arguments mark imageData as required and
            // place it in the request body, so the image arrives as a string there. Success
            // returns the playlist as an EditorialPlaylistViewModel.
            Describe["UploadPlaylistImage"] = (desc) =>
                new S(desc).With(c => c
                    .WithDescription("Upload an image for the playlist", tag)
                    .WithRequestParameter("id", "string")
                    .WithRequestParameter("imageData", "string", null, true, null, "body")
                    .WithDefaultResponse<EditorialPlaylistViewModel>()
                    .WithResponse(HttpStatusCode.BadRequest, "Invalid image id specified")
                    .WithResponse(HttpStatusCode.NotFound, "Playlist with id is not found"));

            // Header image reads mirror the playlist image pair above, with the same parameter and
            // the same responses.
            Describe["GetPlaylistHeaderImage"] = (desc) =>
                new S(desc).With(c => c
                    .WithDescription("Get the image used as header for the playlist", tag)
                    .WithRequestParameter("id", "string", null, true)
                    .WithResponse(HttpStatusCode.OK, "File stream with image data")
                    .WithResponse(HttpStatusCode.BadRequest, "Invalid image id specified")
                    .WithResponse(HttpStatusCode.NotFound, "Playlist with id is not found"));

            // Only the summary text differs from the header image route.
            Describe["GetPlaylistHeaderImageThumbnail"] = (desc) =>
                new S(desc).With(c => c
                    .WithDescription("Get the thumbnail image used as header for the playlist", tag)
                    .WithRequestParameter("id", "string", null, true)
                    .WithResponse(HttpStatusCode.OK, "File stream with image data")
                    .WithResponse(HttpStatusCode.BadRequest, "Invalid image id specified")
                    .WithResponse(HttpStatusCode.NotFound, "Playlist with id is not found"));

            // The header upload repeats the upload contract: an imageData string in the body, and
            // the updated playlist view model on success.
            Describe["UploadPlaylistHeaderImage"] = (desc) =>
                new S(desc).With(c => c
                    .WithDescription("Upload an header image for the playlist", tag)
                    .WithRequestParameter("id", "string")
                    .WithRequestParameter("imageData", "string", null, true, null, "body")
                    .WithDefaultResponse<EditorialPlaylistViewModel>()
                    .WithResponse(HttpStatusCode.BadRequest, "Invalid image id specified")
                    .WithResponse(HttpStatusCode.NotFound, "Playlist with id is not found"));

            // Delete documents only the id parameter and the view model default response. No 400
            // or 404 outcome is listed for it.
            Describe["DeletePlaylistHeaderImage"] = (desc) =>
                new S(desc).With(c => c
                    .WithDescription("Delete an header image for the playlist", tag)
                    .WithRequestParameter("id", "string")
                    .WithDefaultResponse<EditorialPlaylistViewModel>());
        }
    }
}
