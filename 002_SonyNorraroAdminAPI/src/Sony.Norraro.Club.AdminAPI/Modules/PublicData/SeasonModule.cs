/*
 * Serves the admin HTTP routes for the seasons of the current application under a {countryCode}
 * path: listing, creating, reading, updating and deleting seasons, reading and setting the active
 * season, and reading or replacing five header background images per season. Each route that takes
 * a season id first resolves it through GetSeasonOfCurrentApplication, which answers 404 for a
 * season of another application. Season records go through SeasonManager and image files through
 * ImageFactory. An image upload validates the body, replaces the stored file under a newly
 * generated name, and then saves the season so it points at that name. CurrentApplication comes
 * from BaseModule and is read inside each handler when the request runs.
 */
using System;
using Nancy;
using Nancy.ModelBinding;
using Sony.Norraro.Applications;
using Sony.Norraro.Contracts.Entities;
using System.Drawing;
using Nancy.IO;
using Sony.Norraro.Core.Factory;
using Sony.Norraro.Core.Seasons;

namespace Sony.Norraro.AdminAPI.Modules.PublicData
{
    /// <summary>
    /// Nancy module whose routes are all registered in the constructor by assigning handlers to the
    /// Get, Post, Put and Delete indexers, each with a route name and a path pattern.
    /// </summary>
    public class SeasonModule : BaseModule
    {
        /// <summary>
        /// Kept in fields for the private helpers. The route lambdas use the constructor parameters
        /// instead, which hold the same instances.
        /// </summary>
        private readonly ImageFactory _imageFactory;
        private readonly SeasonManager _seasonManager;

        public SeasonModule(SeasonManager seasonManager, ImageFactory imageFactory, ApplicationInstanceManager applicationInstanceManager)
            : base(applicationInstanceManager)
        {
            _imageFactory = imageFactory;
            _seasonManager = seasonManager;

            Get["GetSeasons", "{countryCode}/Seasons"] = parameters =>
            {
                // Returns whatever SeasonManager yields for the current application; nothing from
                // the request narrows the list.
                var results = seasonManager.GetSeasons(CurrentApplication);
                return Response.AsJson(results);
            };

            Post["AddSeason", "{countryCode}/Seasons"] = parameters =>
            {
                // The id and all five image names are excluded from binding, so the body cannot
                // set them here. ApplicationId is then overwritten so the new season belongs to
                // the caller's application whatever the body said.
                var season = this.Bind<Season>(GetExcludedFields());
                season.ApplicationId = CurrentApplication.ID;
                // The season returned by AddSeason is the one sent back, so any values the manager
                // fills in reach the client.
                season = seasonManager.AddSeason(season);
                return Response.AsJson(season);
            };

            Get["GetSingleSeason", "{countryCode}/Seasons/{id}"] = parameters =>
            {
                // The route id arrives as text. A non-numeric value makes int.Parse throw rather
                // than produce a 404.
                int id = int.Parse((string)parameters.id);
                // Returns null both for an unknown id and for another application's season, so
                // both cases get the same 404.
                var season = GetSeasonOfCurrentApplication(id);

                if (season == null)
                    return HttpStatusCode.NotFound;

                return Response.AsJson(season);
            };


            Put["UpdateSeason", "{countryCode}/Seasons/{id}"] = parameters =>
            {
                int id = int.Parse((string)parameters.id);
                // The stored season is fetched only to confirm it exists and belongs to this
                // application. The update itself is built from the body below.
                var season = GetSeasonOfCurrentApplication(id);

                if (season == null)
                    return HttpStatusCode.NotFound;

                // Image names are excluded from binding, so they are not taken from the body on
                // this route. Id and ApplicationId come from the route and the current
                // application, not the body.
                var updated = this.Bind<Season>(GetExcludedFields());
                updated.Id = id;
                updated.ApplicationId = CurrentApplication.ID;
                seasonManager.UpdateSeason(updated);
                return Response.AsJson(updated);
            };

            Delete["DeleteSeason", "{countryCode}/Seasons/{id}"] = parameters =>
            {
                var id = int.Parse(parameters.id);
                var delSeasons = GetSeasonOfCurrentApplication((int)id);

                if (delSeasons == null)
                    return HttpStatusCode.NotFound;

                // On success the client gets 204 with no body.
                seasonManager.DeleteSeason(delSeasons);
                return HttpStatusCode.NoContent;
            };

            Get["GetActiveSeason", "{countryCode}/ActiveSeason"] = parameters =>
            {
                var season = seasonManager.GetActiveSeason(CurrentApplication);
                return Response.AsJson(season);
            };

            Post["SetActiveSeason", "{countryCode}/ActiveSeason"] = parameters =>
            {
                // Only Id from the bound body is used. It is checked against the current
                // application before the manager is asked to activate that season.
                var binding = this.Bind<Season>();
                var activeSeason = GetSeasonOfCurrentApplication(binding.Id);

                if (activeSeason == null)
                    return HttpStatusCode.NotFound;

                seasonManager.SetActiveSeason(CurrentApplication, activeSeason);
                // The stored season is echoed back, not the bound body.
                return Response.AsJson(activeSeason);
            };

            #region images
            // Each of the five image properties has the same three routes: the original image, a
            // thumbnail, and an upload that replaces it. The read routes pass the stored file name
            // straight to ImageFactory.
            Get["GetSeasonHeaderBackgroundImage", "{countryCode}/Seasons/{id}/HeaderBackgroundImage"] = parameters =>
            {
                int id = int.Parse((string)parameters.id);
                var season = GetSeasonOfCurrentApplication(id);

                if (season == null)
                    return HttpStatusCode.NotFound;

                return GetOriginalStream(imageFactory, season.HeaderBackgroundImage);
            };

            Get["GetSeasonHeaderBackgroundImageThumbnail", "{countryCode}/Seasons/{id}/HeaderBackgroundImage/thumbnail"] = parameters =>
            {
                int id = int.Parse((string)parameters.id);
                var season = GetSeasonOfCurrentApplication(id);

                if (season == null)
                    return HttpStatusCode.NotFound;

                return GetThumbnailStream(imageFactory, season.HeaderBackgroundImage);
            };

            Put["SetSeasonHeaderBackgroundImage", "{countryCode}/Seasons/{id}/HeaderBackgroundImage"] = parameters =>
            {
                int id = int.Parse((string)parameters.id);
                var season = GetSeasonOfCurrentApplication(id);

                if (season == null)
                    return HttpStatusCode.NotFound;

                // The body is checked before anything is deleted or saved. A rejected upload
                // therefore returns 400 and leaves the existing image and season untouched.
                if (!_imageFactory.IsValidImageAndAllowedFormat(Request.Body))
                    return HttpStatusCode.BadRequest;

                // ReplaceImage returns a freshly generated name. The season must be saved
                // afterwards so that it points at the new file.
                var filename = ReplaceImage(season.HeaderBackgroundImage, Request.Body);
                season.HeaderBackgroundImage = filename;
                _seasonManager.UpdateSeason(season);

                return Response.AsJson(season);
            };

            Get["GetSeasonHeaderStartBackgroundImage", "{countryCode}/Seasons/{id}/HeaderStartBackgroundImage"] = parameters =>
            {
                int id = int.Parse((string)parameters.id);
                var season = GetSeasonOfCurrentApplication(id);

                if (season == null)
                    return HttpStatusCode.NotFound;

                return GetOriginalStream(imageFactory, season.HeaderStartBackgroundImage);
            };

            Get["GetSeasonHeaderStartBackgroundImageThumbnail", "{countryCode}/Seasons/{id}/HeaderStartBackgroundImage/thumbnail"] = parameters =>
            {
                int id = int.Parse((string)parameters.id);
                var season = GetSeasonOfCurrentApplication(id);

                if (season == null)
                    return HttpStatusCode.NotFound;

                return GetThumbnailStream(imageFactory, season.HeaderStartBackgroundImage);
            };

            Put["SetSeasonHeaderStartBackgroundImage", "{countryCode}/Seasons/{id}/HeaderStartBackgroundImage"] = parameters =>
            {
                int id = int.Parse((string)parameters.id);
                var season = GetSeasonOfCurrentApplication(id);

                if (season == null)
                    return HttpStatusCode.NotFound;

                if (!_imageFactory.IsValidImageAndAllowedFormat(Request.Body))
                    return HttpStatusCode.BadRequest;

                var filename = ReplaceImage(season.HeaderStartBackgroundImage, Request.Body);
                season.HeaderStartBackgroundImage = filename;
                _seasonManager.UpdateSeason(season);

                return Response.AsJson(season);
            };

            // Uses the plural HeaderPlaylistsBackgroundImage property and path. It is distinct
            // from the singular HeaderPlaylistBackgroundImage routes further down.
            Get["GetSeasonHeaderPlaylistBackgroundImage", "{countryCode}/Seasons/{id}/HeaderPlaylistsBackgroundImage"] = parameters =>
            {
                int id = int.Parse((string)parameters.id);
                var season = GetSeasonOfCurrentApplication(id);

                if (season == null)
                    return HttpStatusCode.NotFound;

                return GetOriginalStream(imageFactory, season.HeaderPlaylistsBackgroundImage);
            };

            Get["GetSeasonHeaderPlaylistBackgroundImageThumbnail", "{countryCode}/Seasons/{id}/HeaderPlaylistsBackgroundImage/thumbnail"] = parameters =>
            {
                int id = int.Parse((string)parameters.id);
                var season = GetSeasonOfCurrentApplication(id);

                if (season == null)
                    return HttpStatusCode.NotFound;

                return GetThumbnailStream(imageFactory, season.HeaderPlaylistsBackgroundImage);
            };

            Put["SetSeasonHeaderPlaylistBackgroundImage", "{countryCode}/Seasons/{id}/HeaderPlaylistsBackgroundImage"] = parameters =>
            {
                int id = int.Parse((string)parameters.id);
                var season = GetSeasonOfCurrentApplication(id);

                if (season == null)
                    return HttpStatusCode.NotFound;

                if (!_imageFactory.IsValidImageAndAllowedFormat(Request.Body))
                    return HttpStatusCode.BadRequest;

                var filename = ReplaceImage(season.HeaderPlaylistsBackgroundImage, Request.Body);
                season.HeaderPlaylistsBackgroundImage = filename;
                _seasonManager.UpdateSeason(season);

                return Response.AsJson(season);
            };

            Get["GetSeasonHeaderReleasesBackgroundImage", "{countryCode}/Seasons/{id}/HeaderReleasesBackgroundImage"] = parameters =>
            {
                int id = int.Parse((string)parameters.id);
                var season = GetSeasonOfCurrentApplication(id);

                if (season == null)
                    return HttpStatusCode.NotFound;

                return GetOriginalStream(imageFactory, season.HeaderReleasesBackgroundImage);
            };

            Get["GetSeasonHeaderReleasesBackgroundImageThumbnail", "{countryCode}/Seasons/{id}/HeaderReleasesBackgroundImage/thumbnail"] = parameters =>
            {
                int id = int.Parse((string)parameters.id);
                var season = GetSeasonOfCurrentApplication(id);

                if (season == null)
                    return HttpStatusCode.NotFound;

                return GetThumbnailStream(imageFactory, season.HeaderReleasesBackgroundImage);
            };

            Put["SetSeasonHeaderReleasesBackgroundImage", "{countryCode}/Seasons/{id}/HeaderReleasesBackgroundImage"] = parameters =>
            {
                int id = int.Parse((string)parameters.id);
                var season = GetSeasonOfCurrentApplication(id);

                if (season == null)
                    return HttpStatusCode.NotFound;

                if (!_imageFactory.IsValidImageAndAllowedFormat(Request.Body))
                    return HttpStatusCode.BadRequest;

                var filename = ReplaceImage(season.HeaderReleasesBackgroundImage, Request.Body);
                season.HeaderReleasesBackgroundImage = filename;
                _seasonManager.UpdateSeason(season);

                return Response.AsJson(season);
            };

            // Uses the singular HeaderPlaylistBackgroundImage property and path. It is a separate
            // field from HeaderPlaylistsBackgroundImage above.
            Get["GetSeasonHeaderHeaderPlaylistBackgroundImage", "{countryCode}/Seasons/{id}/HeaderPlaylistBackgroundImage"] = parameters =>
            {
                int id = int.Parse((string)parameters.id);
                var season = GetSeasonOfCurrentApplication(id);

                if (season == null)
                    return HttpStatusCode.NotFound;

                return GetOriginalStream(imageFactory, season.HeaderPlaylistBackgroundImage);
            };

            Get["GetSeasonHeaderHeaderPlaylistBackgroundImageThumbnail", "{countryCode}/Seasons/{id}/HeaderPlaylistBackgroundImage/thumbnail"] = parameters =>
            {
                int id = int.Parse((string)parameters.id);
                var season = GetSeasonOfCurrentApplication(id);

                if (season == null)
                    return HttpStatusCode.NotFound;

                return GetThumbnailStream(imageFactory, season.HeaderPlaylistBackgroundImage);
            };

            Put["SetSeasonHeaderHeaderPlaylistBackgroundImage", "{countryCode}/Seasons/{id}/HeaderPlaylistBackgroundImage"] = parameters =>
            {
                int id = int.Parse((string)parameters.id);
                var season = GetSeasonOfCurrentApplication(id);

                if (season == null)
                    return HttpStatusCode.NotFound;

                if (!_imageFactory.IsValidImageAndAllowedFormat(Request.Body))
                    return HttpStatusCode.BadRequest;

                var filename = ReplaceImage(season.HeaderPlaylistBackgroundImage, Request.Body);
                season.HeaderPlaylistBackgroundImage = filename;
                _seasonManager.UpdateSeason(season);

                return Response.AsJson(season);
            };
            #endregion
        }



        /// <summary>
        /// Centralises the ownership check that every id-based route depends on. A season is
        /// returned only when it exists and its ApplicationId equals the current application's ID;
        /// any other case yields null, which the callers turn into 404.
        /// </summary>
        private Season GetSeasonOfCurrentApplication(int id)
        {
            var season = _seasonManager.GetSeason(id);
            if (season == null || season.ApplicationId != CurrentApplication.ID)
                return null;
            return season;
        }

        /// <summary>
        /// Loads the stored file by name and streams it unchanged, labelled with the fixed content
        /// type string given here.
        /// </summary>
        private dynamic GetOriginalStream(ImageFactory imageFactory, string filename)
        {
            var original = imageFactory.GetOriginal(filename);
            return Response.FromStream(original, "img/png");
        }

        /// <summary>
        /// Loads the original, then passes it to ResizeImage with a Size of width 100 and height
        /// 200. The resized stream is sent with the same content type as the original route.
        /// </summary>
        private dynamic GetThumbnailStream(ImageFactory imageFactory, string filename)
        {
            var original = imageFactory.GetOriginal(filename);
            var small = imageFactory.ResizeImage(original, new Size(100, 200));
            return Response.FromStream(small, "img/png");
        }

        /// <summary>
        /// The field names that model binding skips on the add and update routes: the id and all
        /// five image file names. The route path or the current application sets the id, and the
        /// image names change only through the upload routes.
        /// </summary>
        private string[] GetExcludedFields()
        {
            return new[]
            {
                "id",
                "HeaderBackgroundImage",
                "HeaderStartBackgroundImage",
                "HeaderPlaylistsBackgroundImage",
                "HeaderPlaylistBackgroundImage",
                "HeaderReleasesBackgroundImage"
            };
        }

        /// <summary>
        /// Deletes the previous file first when a name is recorded; null, empty or whitespace-only
        /// names count as none, and then nothing is deleted. The request body is then written under
        /// a newly generated name.
        /// </summary>
        private string ReplaceImage(string existingFileName, RequestStream requestStream)
        {
            if (!string.IsNullOrWhiteSpace(existingFileName))
                _imageFactory.DeleteImage(existingFileName);
            var filename = GenerateFileName();

            // Wait blocks until the asynchronous save completes. The returned name then refers to
            // a written file before the caller persists it on the season. If the save throws, the
            // exception leaves the handler before UpdateSeason runs.
            _imageFactory.SaveImageAsync(filename, requestStream).Wait();

            return filename;
        }

        private string GenerateFileName()
        {
            // A new GUID on every call gives each upload its own name, in the form "<guid>.png".
            // The .png suffix is fixed whatever format the uploaded image was in.
            return $"{Guid.NewGuid()}.png";
        }
    }
}
