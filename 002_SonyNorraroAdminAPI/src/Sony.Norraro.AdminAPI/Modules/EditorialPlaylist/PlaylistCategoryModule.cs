/*
 * Exposes Nancy HTTP routes under a country-code prefix for managing playlist categories: listing,
 * creating, reordering, updating, deleting and setting icons, plus reading and assigning the
 * categories of one editorial playlist. Every handler is registered in the constructor, and the
 * injected managers do all persistence. Handlers that take an id in the path parse it first and
 * return BadRequest when it is not an integer. Most then load the record and return NotFound or
 * BadRequest before changing anything. The application-scoped routes use CurrentApplication from
 * the base module. The playlists-in-category route also passes stats through
 * BuildPlaylistViewModel.
 */
using AutoMapper;
using Nancy;
using Nancy.ModelBinding;
using Sony.Norraro.Core.EditorialPlaylists;
using Sony.Norraro.AdminAPI.ViewModels;
using Sony.Norraro.Utility.Extensions;
using System.Linq;
using System.Collections.Generic;
using Sony.Norraro.Contracts.Entities;
using Sony.Norraro.Applications;

namespace Sony.Norraro.AdminAPI.Modules.EditorialPlaylist
{
    public class PlaylistCategoryModule : BaseModule
    {
        public PlaylistCategoryModule(PlaylistCategoryManager playlistCategoryManager,
                                      EditorialPlaylistManager editorialPlaylistManager,
                                      EditorialPlaylistStatsManager editorialPlaylistStatsManager,
                                      ApplicationInstanceManager applicationInstanceManager) :
            base(applicationInstanceManager)
        {
            Get["GetPlaylistCategories", "/{countryCode}/playlistcategories/"] = parameters =>
            {
                var categories = playlistCategoryManager.GetCategories(CurrentApplication);
                return Response.AsJson(categories);
            };

            Post["AddPlaylistCategory", "/{countryCode}/playlistcategories/"] = parameters =>
            {
                // ID and ApplicationId are excluded from binding, so a client cannot choose them;
                // ApplicationId is filled in from the current application below.
                var category = this.Bind<PlaylistCategory>(p => p.ID, p => p.ApplicationId);

                if (category == null)
                    return HttpStatusCode.BadRequest;

                category.ApplicationId = CurrentApplication.ID;
                category = playlistCategoryManager.SaveCategory(category);

                return Response.AsJson(category);
            };

            Post["SetPlaylistCategoryOrder", "/{countryCode}/playlistcategories/Order"] = parameters =>
            {
                // The body carries category ids as strings; their order in the list becomes the
                // category order.
                var body = this.Bind<PlaylistCategoryPostObject>();
                if (body == null || body.Ids == null || !body.Ids.Any())
                    return HttpStatusCode.BadRequest;

                var results = new List<PlaylistCategory>();
                // Indexes this application's categories by ID so the loop can look up each posted
                // id. ToDictionary would throw if two categories shared an ID.
                var categories = playlistCategoryManager.GetCategories(CurrentApplication).ToDictionary(k => k.ID, v => v);
                foreach (var item in body.Ids.ItemIndex())
                {
                    int id;
                    // Ids that do not parse, or that name a category outside the current
                    // application, are skipped silently. For example, with Ids ["7","x","3"],
                    // category 7 takes the first index, "x" is ignored, and 3 takes the third
                    // index, so gaps can appear in Order.
                    if (int.TryParse(item.Item, out id) && categories.ContainsKey(id))
                    {
                        var category = categories[id];
                        category.Order = item.Index;
                        // Each category is saved on its own as the loop runs, so a failure partway
                        // leaves the earlier categories already reordered.
                        category = playlistCategoryManager.SaveCategory(category);
                        results.Add(category);
                    }
                }

                return Response.AsJson(results);
            };

            // The trailing true registers an async handler, which is why this lambda takes a
            // cancellation token and can await the stats call.
            Get["GetPlaylistInCategory", "/{countryCode}/playlistcategories/{id}/playlists", true] = async (parameters, cx) =>
            {
                int id;
                if (!int.TryParse((string)parameters.id, out id))
                    return HttpStatusCode.BadRequest;

                var playlistCategory = playlistCategoryManager.GetCategory(id);

                if (playlistCategory == null)
                    return HttpStatusCode.NotFound;

                var playlists = playlistCategoryManager.GetPlaylists(playlistCategory);

                var statResults =  await editorialPlaylistStatsManager.GetPlaylistStatsAsync(playlists);
                // Each playlist-with-stats result is turned into a view model that carries the
                // latest and second-latest subscriber counts.
                var viewModels = statResults.Select(BuildPlaylistViewModel);

                return Response.AsJson(viewModels);
            };

            Put["UpdatePlaylistCategory", "/{countryCode}/playlistcategories/{id}"] = parameters =>
            {
                int id;
                if (!int.TryParse((string)parameters.id, out id))
                    return HttpStatusCode.BadRequest;

                var category = this.Bind<PlaylistCategory>(p => p.ID, p => p.ApplicationId);

                if (category == null)
                    return HttpStatusCode.BadRequest;

                var existing = playlistCategoryManager.GetCategory(id);
                if (existing == null)
                    return HttpStatusCode.NotFound;

                // The saved record's identity comes from the path and the existing row, and its
                // application from the current context, never from the body.
                category.ID = existing.ID;
                category.ApplicationId = CurrentApplication.ID;
                category = playlistCategoryManager.SaveCategory(category);
                return Response.AsJson(category);
            };

            Delete["DeletePlaylistCategory", "/{countryCode}/playlistcategories/{id}"] = parameters =>
            {
                int id;
                if (!int.TryParse((string)parameters.id, out id))
                    return HttpStatusCode.BadRequest;

                var category = playlistCategoryManager.GetCategory(id);
                if (category == null)
                    return HttpStatusCode.NotFound;

                playlistCategoryManager.DeleteCategory(category);
                return HttpStatusCode.OK;
            };

            Put["SetIconForPlaylistCategory", "/{countryCode}/playlistcategories/{id}/icon"] = parameters =>
            {
                int id;
                if (!int.TryParse((string)parameters.id, out id))
                    return HttpStatusCode.BadRequest;

                var category = playlistCategoryManager.GetCategory(id);
                if (category == null)
                    return HttpStatusCode.NotFound;

                // The raw request body stream is handed to the manager as the icon content, and
                // whatever the manager returns is sent back as JSON.
                var result = playlistCategoryManager.SetIcon(category, Request.Body);
                return Response.AsJson(result);
            };

            Get["GetCategoriesForPlaylist", "/{countryCode}/editorialPlaylist/{id}/categories", true] = async (parameters, cx) =>
            {
                int id;
                if (!int.TryParse((string)parameters.id, out id))
                    return HttpStatusCode.BadRequest;

                var editorialPlaylist = await editorialPlaylistManager.GetEditorialPlaylistAsync(id);
                // A missing playlist yields BadRequest here, not the NotFound used by the category
                // routes.
                if (editorialPlaylist == null)
                    return HttpStatusCode.BadRequest;

                var all = playlistCategoryManager.GetCategories(editorialPlaylist);
                return Response.AsJson(all);
            };

            Post["AddCategoriesForPlaylist", "/{countryCode}/editorialPlaylist/{id}/categories", true] = async (parameters, cx) =>
            {
                int id;
                if (!int.TryParse((string)parameters.id, out id))
                    return HttpStatusCode.BadRequest;

                var body = this.Bind<PlaylistCategoryPostObject>();
                if (body == null)
                    return HttpStatusCode.BadRequest;

                // Each id goes through int.Parse, so a non-numeric id throws instead of returning
                // BadRequest. An id with no matching category becomes whatever GetCategory returns
                // for it.
                var newCategories = body.Ids.Select(categoryId => playlistCategoryManager.GetCategory(int.Parse(categoryId))).ToList();

                var editorialPlaylist = await editorialPlaylistManager.GetEditorialPlaylistAsync(id);
                if (editorialPlaylist == null)
                    return HttpStatusCode.BadRequest;

                var existingCategories = playlistCategoryManager.GetCategories(editorialPlaylist);

                // Union removes duplicates using PlaylistCategory's equality and keeps the new
                // categories ahead of the existing ones.
                var mergedCategories = newCategories.Union(existingCategories).ToList();

                // Only the posted categories are passed to SetCategories; the merged list is used
                // solely for the response.
                playlistCategoryManager.SetCategories(editorialPlaylist, newCategories);

                return Response.AsJson(mergedCategories);

            };

            Put["SetCategoriesForPlaylist", "/{countryCode}/editorialPlaylist/{id}/categories", true] = async (parameters, cx) =>
            {
                int id;
                if (!int.TryParse((string)parameters.id, out id))
                    return HttpStatusCode.BadRequest;

                var body = this.Bind<PlaylistCategoryPostObject>();
                if (body == null)
                    return HttpStatusCode.BadRequest;

                // This builds the category list the same way as the POST route, but the result
                // replaces the playlist's categories outright.
                var newCategories = body.Ids.Select(categoryId => playlistCategoryManager.GetCategory(int.Parse(categoryId))).ToList();

                var editorialPlaylist = await editorialPlaylistManager.GetEditorialPlaylistAsync(id);
                if (editorialPlaylist == null)
                    return HttpStatusCode.BadRequest;

                playlistCategoryManager.SetCategories(editorialPlaylist, newCategories);

                return Response.AsJson(newCategories);
            };
        }

        /// <summary>
        /// Maps the playlist with AutoMapper, then copies in the two subscriber counts from the
        /// stats wrapper.
        /// </summary>
        private EditorialPlaylistViewModel BuildPlaylistViewModel(EditorialPlaylistWithStats playlistStat)
        {
            var viewModel = Mapper.Map<EditorialPlaylistViewModel>(playlistStat.Playlist);
            viewModel.Subscribers = playlistStat.LatestSubscribers;
            viewModel.PreviousSubscribers = playlistStat.SecondLatestSubscribers;
            return viewModel;
        }
    }
}
