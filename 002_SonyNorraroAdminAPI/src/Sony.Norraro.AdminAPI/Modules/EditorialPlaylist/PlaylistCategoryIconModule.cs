/*
 * Serves HTTP endpoints under /playlistcategoryicons to list, fetch, create, update and delete
 * playlist category icons, passing all storage work to PlaylistCategoryManager. The fetch, update
 * and delete routes each parse the {id} segment and look the icon up first. They answer 400 when
 * the id is not an integer and 404 when no icon has it. Create and update read the icon from the
 * request body and require Name and SVGMarkup to be non-empty.
 */
using Nancy;
using Nancy.ModelBinding;
using Sony.Norraro.Applications;
using Sony.Norraro.Contracts.Entities;
using Sony.Norraro.Core.EditorialPlaylists;

namespace Sony.Norraro.AdminAPI.Modules.EditorialPlaylist
{
    public class PlaylistCategoryIconModule : BaseModule
    {
        public PlaylistCategoryIconModule(PlaylistCategoryManager playlistCategoryManager, ApplicationInstanceManager applicationInstanceManager) : base(applicationInstanceManager, null)
        {
            Get["GetPlaylistCategoryIcons", "/playlistcategoryicons"] = parameters =>
            {
                return Response.AsJson(playlistCategoryManager.GetIcons());
            };
            
            Get["GetSinglePlaylistCategoryIcon", "/playlistcategoryicons/{id}"] = parameters =>
            {
                int id;
                
                // The dynamic route value is cast to string before parsing, so text such as "abc",
                // or a number outside the int range such as "99999999999", gives 400 rather than
                // an exception.
                if (!int.TryParse((string)parameters.id, out id))
                {
                    return HttpStatusCode.BadRequest;
                }

                var playlistCategoryIcon = playlistCategoryManager.GetIcon(id);

                if (playlistCategoryIcon == null)
                {
                    return HttpStatusCode.NotFound;
                }

                return Response.AsJson(playlistCategoryIcon);
            };

            Post["AddPlaylistCategoryIcon", "/playlistcategoryicons"] = parameters =>
            {
                // Binding fills a new icon from the request; an ID missing from the body stays at
                // the int default of 0, which the check below relies on.
                var playlistCategoryIcon = this.Bind<PlaylistCategoryIcon>();

                //ID must NOT be specified and certain properties are required
                if (playlistCategoryIcon.ID != 0 || string.IsNullOrEmpty(playlistCategoryIcon.SVGMarkup) || string.IsNullOrEmpty(playlistCategoryIcon.Name))
                {
                    return HttpStatusCode.BadRequest;
                }

                // Whatever SaveIcon returns is sent back to the caller as JSON.
                var output = playlistCategoryManager.SaveIcon(playlistCategoryIcon);
                return Response.AsJson(output);
            };
            
            Put["UpdatePlaylistCategoryIcon", "/playlistcategoryicons/{id}"] = parameters =>
            {
                // The body is checked before the id, so a bad body gives 400 even when the id is
                // also invalid or unknown.
                var playlistCategoryIcon = this.Bind<PlaylistCategoryIcon>();

                //certain properties are required
                if (string.IsNullOrEmpty(playlistCategoryIcon.SVGMarkup) || string.IsNullOrEmpty(playlistCategoryIcon.Name))
                {
                    return HttpStatusCode.BadRequest;
                }

                int id;
                
                if (!int.TryParse((string)parameters.id, out id))
                {
                    return HttpStatusCode.BadRequest;
                }

                var playlistCategoryIconCheck = playlistCategoryManager.GetIcon(id);

                if (playlistCategoryIconCheck == null)
                {
                    return HttpStatusCode.NotFound;
                }
                else
                {
                    // The route id replaces any ID in the body: a PUT to /playlistcategoryicons/5
                    // whose body says ID 9 saves the icon as 5.
                    playlistCategoryIcon.ID = id;                    
                }

                var output = playlistCategoryManager.SaveIcon(playlistCategoryIcon);
                return Response.AsJson(output);               
            };

            Delete["DeletePlaylistCategoryIcon", "/playlistcategoryicons/{id}"] = parameters =>
            {
                int id;

                if (!int.TryParse((string)parameters.id, out id))
                {
                    return HttpStatusCode.BadRequest;
                }

                var playlistCategoryIcon = playlistCategoryManager.GetIcon(id);

                if (playlistCategoryIcon == null)
                {
                    return HttpStatusCode.NotFound;
                }

                // The stored icon object is passed to DeleteIcon, not just the id.
                playlistCategoryManager.DeleteIcon(playlistCategoryIcon);

                // The response is status 202 with no body.
                return HttpStatusCode.Accepted;
            };   
        }
    }
}
