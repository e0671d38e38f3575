/*
 * Exposes create, read, update and delete HTTP routes under /tagCategories that store and fetch
 * genre categories through GenreManager and answer with JSON. The three routes that take an id
 * share one guard sequence: parse the path id as an int (400 on failure), load the category (404
 * if absent), then act on it.
 */
using Nancy;
using Nancy.ModelBinding;
using Sony.Norraro.Applications;
using Sony.Norraro.Contracts.Entities.Genre;
using Sony.Norraro.Core.Genres;

namespace Sony.Norraro.AdminAPI.Modules.PublicData
{
    public class TagCategoryModule : BaseModule
    {
        public TagCategoryModule(ApplicationInstanceManager applicationInstanceManager, GenreManager genreManager)
            : base(applicationInstanceManager)
        {
            Get["GetTagCategories", "/tagCategories"] = parameters =>
            {
                var genreCategories = genreManager.GetGenreCategories();
                return Response.AsJson(genreCategories);
            };

            Post["AddTagCategory", "/tagCategories"] = parameters =>
            {
                // Only an ID of 0 passes, so a new category never arrives with an ID chosen by the
                // client; a body with ID 5 gets 400.
                var genreCategory = this.Bind<GenreCategory>();
                if (genreCategory.ID != 0)
                {
                    return Nancy.HttpStatusCode.BadRequest;
                }

                genreCategory = genreManager.SaveGenreCategory(genreCategory);
                return Response.AsJson(genreCategory);
            };

            Get["GetSingleTagCategory", "/tagCategories/{id}"] = parameters =>
            {
                int id;
                // Nancy's parameter dictionary ignores case, so ID reads the {id} segment; text
                // that is not numeric or is out of range, such as "abc" or "99999999999", fails to
                // parse and yields 400.
                if (!int.TryParse((string)parameters.ID, out id))
                {
                    return Nancy.HttpStatusCode.BadRequest;
                }

                var genreCategory = genreManager.GetGenreCategory(id);
                if (genreCategory == null)
                {
                    return Nancy.HttpStatusCode.NotFound;
                }

                return Response.AsJson(genreCategory);
            };

            Put["UpdateTagCategory", "/tagCategories/{id}"] = parameters =>
            {
                int id;
                if (!int.TryParse((string)parameters.ID, out id))
                {
                    return Nancy.HttpStatusCode.BadRequest;
                }

                var genreCategory = genreManager.GetGenreCategory(id);
                if (genreCategory == null)
                {
                    return Nancy.HttpStatusCode.NotFound;
                }

                // Bind builds a fresh GenreCategory from the body, so any property the body omits
                // takes the type's default rather than the stored value.
                var posted = this.Bind<GenreCategory>();
                // The path id overrides any ID in the body; PUT /tagCategories/7 with body ID 3
                // saves category 7.
                posted.ID = genreCategory.ID;
                posted = genreManager.SaveGenreCategory(posted);
                return Response.AsJson(posted);
            };

            Delete["DeleteTagCategory", "/tagCategories/{id}"] = parameters =>
            {
                int id;
                if (!int.TryParse((string)parameters.ID, out id))
                {
                    return Nancy.HttpStatusCode.BadRequest;
                }

                var genreCategory = genreManager.GetGenreCategory(id);
                if (genreCategory == null)
                {
                    return Nancy.HttpStatusCode.NotFound;
                }

                // The stored entity loaded above is deleted, and success returns 204 with no body.
                genreManager.DeleteGenreCategory(genreCategory);
                return Nancy.HttpStatusCode.NoContent;
            };
        }
    }
}
