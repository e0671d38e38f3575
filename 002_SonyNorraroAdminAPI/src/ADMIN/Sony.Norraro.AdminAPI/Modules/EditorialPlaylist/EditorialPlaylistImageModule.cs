/*
 * Registers Nancy HTTP routes under {countryCode}/EditorialPlaylist/{id} to read, upload and
 * remove a playlist's main image and header image, and to serve resized thumbnails of both. Every
 * handler first parses the id and loads the playlist through the manager, returning 400 for an id
 * that is not an integer and 404 when no playlist is found. Read routes fetch image data from the
 * image factory and stream it labelled as image/png. Write routes pass the playlist to the
 * business logic and answer with the refreshed playlist view model as JSON, built by the helper
 * kept in a field.
 */
using System;
using System.Drawing;
using Nancy;
using Sony.Norraro.AdminAPI.BusinessLogic;
using Sony.Norraro.Core.EditorialPlaylists;
using Sony.Norraro.AdminAPI.ViewModels;
using Sony.Norraro.Core.Factory;
using Sony.Norraro.Applications;

namespace Sony.Norraro.AdminAPI.Modules.EditorialPlaylist
{
    public class EditorialPlaylistImageModule : BaseModule
    {
        private readonly EditorialPlaylistViewModelHelper _editorialPlaylistViewModelHelper;

        public EditorialPlaylistImageModule(
            EditorialPlaylistBusinessLogic editorialPlaylistBusinessLogic,
            EditorialPlaylistManager editorialPlaylistManager,
            ImageFactory imageFactory,
            ApplicationInstanceManager applicationInstanceManager,
            EditorialPlaylistViewModelHelper editorialPlaylistViewModelHelper)
            : base(applicationInstanceManager, null)
        {
            _editorialPlaylistViewModelHelper = editorialPlaylistViewModelHelper;

            // The third indexer argument, true, registers the route as async, so the handler
            // receives a cancellation token and returns a Task.
            Get["GetPlaylistImage", "{countryCode}/EditorialPlaylist/{id}/image", true] = async (parameters, cancellationToken) =>
            {
                // The id comes in as a dynamic route value and is cast to string before parsing.
                // For example "42" gives 42, while "abc", or "99999999999" (which overflows an
                // int), ends the request with 400.
                if (!int.TryParse((string)parameters.id, out int playlistId))
                    return HttpStatusCode.BadRequest;

                var playlist = await editorialPlaylistManager.GetEditorialPlaylistAsync(playlistId);

                if (playlist == null)
                    return HttpStatusCode.NotFound;

                // The original image is looked up by the playlist's stored file name and streamed
                // without resizing.
                var thumbnail = imageFactory.GetOriginal(playlist.ImageFileName);

                return Response.FromStream(thumbnail, "image/png");
            };

            Get["GetPlaylistImageThumbnail", "{countryCode}/EditorialPlaylist/{id}/image/thumbnail", true] = async (parameters, cancellationToken) =>
            {
                if (!int.TryParse((string)parameters.id, out int playlistId))
                    return HttpStatusCode.BadRequest;

                var playlist = await editorialPlaylistManager.GetEditorialPlaylistAsync(playlistId);

                if (playlist == null)
                    return HttpStatusCode.NotFound;

                var original = imageFactory.GetOriginal(playlist.ImageFileName);

                // Size takes width then height, so the thumbnail is requested at 100 wide by 200
                // high.
                var thumbnail = imageFactory.ResizeImage(original, new Size(100, 200));

                return Response.FromStream(thumbnail, "image/png");
            };

            Put["UploadPlaylistImage", "{countryCode}/EditorialPlaylist/{id}/image", true] = async (parameters, cancellationToken) =>
            {
                if (!int.TryParse((string)parameters.id, out int playlistId))
                    return HttpStatusCode.BadRequest;

                // The body is validated before the playlist is loaded, so an invalid image gets
                // 400 even when the id does not exist.
                if (!imageFactory.IsValidImageAndAllowedFormat(Request.Body))
                    return HttpStatusCode.BadRequest;

                var playlist = await editorialPlaylistManager.GetEditorialPlaylistAsync(playlistId);

                if (playlist == null)
                    return HttpStatusCode.NotFound;

                // SetImageAsync receives the same body stream that was validated, and returns the
                // updated playlist. Reassigning the variable makes the view model below reflect
                // the new image.
                playlist = await editorialPlaylistBusinessLogic.SetImageAsync(playlist, Request.Body);

                // The response carries the extended playlist info rather than the image, so the
                // caller sees the playlist's new state in one round trip.
                EditorialPlaylistViewModel viewModel = await _editorialPlaylistViewModelHelper.GetExtendedPlaylistInfoAsync(playlist);

                return Response.AsJson(viewModel, HttpStatusCode.OK);
            };

            //headerImage

            Get["GetPlaylistHeaderImage", "{countryCode}/EditorialPlaylist/{id}/headerImage", true] = async (parameters, cancellationToken) =>
            {
                if (!int.TryParse((string)parameters.id, out int playlistId))
                    return HttpStatusCode.BadRequest;

                var playlist = await editorialPlaylistManager.GetEditorialPlaylistAsync(playlistId);

                if (playlist == null)
                    return HttpStatusCode.NotFound;

                // Unlike the main image route, the header image is resolved from HeaderImageUrl
                // through GetThumbnail. A null result, such as for a playlist with no header
                // image, becomes 404.
                var headerImage = imageFactory.GetThumbnail(playlist.HeaderImageUrl);

                if (headerImage == null)
                    return HttpStatusCode.NotFound;

                return Response.FromStream(headerImage, "image/png");
            };

            Get["GetPlaylistHeaderImageThumbnail", "{countryCode}/EditorialPlaylist/{id}/headerImage/thumbnail", true] = async (parameters, cancellationToken) =>
            {
                if (!int.TryParse((string)parameters.id, out int playlistId))
                    return HttpStatusCode.BadRequest;

                var playlist = await editorialPlaylistManager.GetEditorialPlaylistAsync(playlistId);

                if (playlist == null)
                    return HttpStatusCode.NotFound;

                var headerImage = imageFactory.GetThumbnail(playlist.HeaderImageUrl);

                if (headerImage == null)
                    return HttpStatusCode.NotFound;

                // The header thumbnail is wide rather than tall: 300 wide by 100 high.
                var thumbnail = imageFactory.ResizeImage(headerImage, new Size(300, 100));

                return Response.FromStream(thumbnail, "image/png");
            };

            Put["UploadPlaylistHeaderImage", "{countryCode}/EditorialPlaylist/{id}/headerImage", true] = async (parameters, cancellationToken) =>
            {
                if (!int.TryParse((string)parameters.id, out int playlistId))
                    return HttpStatusCode.BadRequest;

                if (!imageFactory.IsValidImageAndAllowedFormat(Request.Body))
                    return HttpStatusCode.BadRequest;

                var playlist = await editorialPlaylistManager.GetEditorialPlaylistAsync(playlistId);

                if (playlist == null)
                    return HttpStatusCode.NotFound;

                // Same flow as the main image upload, but stored through SetHeaderImageAsync.
                playlist = await editorialPlaylistBusinessLogic.SetHeaderImageAsync(playlist, Request.Body);

                EditorialPlaylistViewModel viewModel = await _editorialPlaylistViewModelHelper.GetExtendedPlaylistInfoAsync(playlist);

                return Response.AsJson(viewModel, HttpStatusCode.OK);
            };

            Delete["DeletePlaylistHeaderImage", "{countryCode}/EditorialPlaylist/{id}/headerImage", true] = async (parameters, cancellationToken) =>
            {
                if (!int.TryParse((string)parameters.id, out int playlistId))
                    return HttpStatusCode.BadRequest;

                var playlist = await editorialPlaylistManager.GetEditorialPlaylistAsync(playlistId);

                if (playlist == null)
                    return HttpStatusCode.NotFound;

                // Removal needs no body; like the uploads, it answers 200 with the updated view
                // model instead of an empty response.
                playlist = await editorialPlaylistBusinessLogic.RemoveHeaderImageAsync(playlist);

                EditorialPlaylistViewModel viewModel = await _editorialPlaylistViewModelHelper.GetExtendedPlaylistInfoAsync(playlist);

                return Response.AsJson(viewModel, HttpStatusCode.OK);
            };
        }
    }
}
