/*
 * Provides list, read, upsert and delete routes for genres, exposed as "tags" under
 * /{countryCode}/tags and keyed by genre name. Every handler goes through GenreManager with
 * CurrentApplication, so names are looked up per application.
 */
using Nancy;
using Nancy.ModelBinding;
using Sony.Norraro.Applications;
using Sony.Norraro.Contracts.Entities.Genre;
using Sony.Norraro.Core.Genres;

namespace Sony.Norraro.AdminAPI.Modules.PublicData
{
    public class TagModule : BaseModule
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="TagModule"/> class.
        /// </summary>
        public TagModule(ApplicationInstanceManager applicationInstanceManager, GenreManager genreManager) : base(applicationInstanceManager)
        {
            Get["GetTags", "/{countryCode}/tags"] = parameters =>
            {
                var genres = genreManager.GetGenres(CurrentApplication);
                return Response.AsJson(genres);
            };

            Get["GetSingleTag", "/{countryCode}/tags/{genreName}"] = parameters =>
            {
                // Reads the {genreName} route segment; Nancy's parameter dictionary matches names
                // case-insensitively by default, so GenreName finds it.
                string genreName = parameters.GenreName;
                if (string.IsNullOrWhiteSpace(genreName))
                    return HttpStatusCode.BadRequest;

                var tag = genreManager.GetGenre(CurrentApplication, genreName);
                if (tag == null)
                    return HttpStatusCode.NotFound;

                return Response.AsJson(tag);
            };

            Put["UpdateTag", "/{countryCode}/tags/{genreName}"] = parameters =>
            {
                string genreName = parameters.GenreName;
                if (string.IsNullOrWhiteSpace(genreName))
                    return HttpStatusCode.BadRequest;

                var model = this.Bind<Genre>();

                var app = CurrentApplication;

                var genre = genreManager.GetGenre(CurrentApplication, genreName);

                // Upsert: an existing genre's ID is carried into the save; otherwise the model
                // keeps whatever ID was bound from the body.
                if (genre != null)
                    model.ID = genre.ID;

                // The route name and the current application override any Name or ApplicationID in
                // the body; for example, PUT /se/tags/rock with Name "pop" saves a genre named
                // "rock".
                model.Name = genreName;
                model.ApplicationID = app.ID;

                model = genreManager.SaveGenre(model);
                return Response.AsJson(model);
            };

            Delete["DeleteTag", "/{countryCode}/tags/{genreName}"] = parameters =>
            {
                // Unlike the other routes, there is no blank-name check here; a name with no
                // matching genre simply ends in 404.
                string genreName = parameters.GenreName;
                var genre = genreManager.GetGenre(CurrentApplication, genreName);

                if (genre == null)
                    return HttpStatusCode.NotFound;

                genreManager.DeleteGenre(genre);
                return HttpStatusCode.NoContent;
            };
        }
    }
}
