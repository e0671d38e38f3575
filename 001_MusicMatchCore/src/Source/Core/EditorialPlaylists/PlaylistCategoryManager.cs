/*
 * Sits between callers and PlaylistCategoryFactory and adds distributed caching and last-modified
 * tracking for playlist categories and icons. A read checks the cache first; on a miss it loads
 * from the factory and stores the result, so an empty list is cached like any other. Each write
 * goes to the factory first, then removes the affected cache keys, then records a new
 * last-modified date for the entity type. Category writes look up the linked playlists before the
 * change, because those playlists' cache entries must be cleared too.
 */
using System.Linq;
using System.Threading.Tasks;
using Sony.Norraro.Contracts.Abstractions;
using Sony.Norraro.Contracts.Definitions;
using Sony.Norraro.Contracts.Entities;
using Sony.Norraro.Core.Factory;
using Sony.Norraro.Core.LastModified;
using Sony.Norraro.DistributedCaching;

namespace Sony.Norraro.Core.EditorialPlaylists
{
    using System.Collections.Generic;

    public class PlaylistCategoryManager
    {
        private readonly IApplicationInstanceManager _applicationInstanceManager;
        private readonly PlaylistCategoryFactory _playlistCategoryFactory;
        private readonly DistributedCacheHandler _cacheHandler;
        private readonly ImageFactory _imageFactory;
        private readonly LastModifiedManager _lastModifiedManager;

        public PlaylistCategoryManager(
            IApplicationInstanceManager applicationInstanceManager,
            PlaylistCategoryFactory playlistCategoryFactory,
            DistributedCacheHandler distributedCacheHandler,
            ImageFactory imageFactory,
            LastModifiedManager lastModifiedManager)
        {
            this._applicationInstanceManager = applicationInstanceManager;
            this._playlistCategoryFactory = playlistCategoryFactory;
            this._cacheHandler = distributedCacheHandler;
            this._imageFactory = imageFactory;
            this._lastModifiedManager = lastModifiedManager;
        }

        /// <summary>
        /// Gets categories for an applciation
        /// </summary>
        /// <param name="application">Application instance</param>
        /// <returns>List of <see cref="PlaylistCategory"/></returns>
        public List<PlaylistCategory> GetCategories(Application application)
        {
            // Cached per application ID; SaveCategory and DeleteCategory remove this key for the
            // category's application.
            var cacheKey = this.GetCategoryListCacheKey(application.ID);
            var playlistCategories = this._cacheHandler.Get(cacheKey) as List<PlaylistCategory>;
            if (playlistCategories == null)
            {
                playlistCategories = this._playlistCategoryFactory.GetPlaylistCategories(application);
                this._cacheHandler.Put(cacheKey, playlistCategories);
            }
            return playlistCategories;
        }

        public PlaylistCategory SaveCategory(PlaylistCategory playlistCategory)
        {
            // The linked playlists are read before saving so that their cached category lists can
            // be cleared afterwards, together with the application's category list.
            var existingPlaylists = this.GetPlaylists(playlistCategory);
            var savedCategory = this._playlistCategoryFactory.SaveCategory(playlistCategory);
            this.ClearCache(savedCategory, existingPlaylists);
            this.SetCategoriesLastModified(savedCategory);
            return savedCategory;
        }

        public PlaylistCategory GetCategory(int id)
        {
            return this._playlistCategoryFactory.GetCategory(id);
        }

        public void DeleteCategory(PlaylistCategory category)
        {
            // Links are read before the delete, because once the category is gone it no longer
            // leads to its playlists.
            var existingPlaylists = this.GetPlaylists(category);
            this._playlistCategoryFactory.DeleteCategory(category);
            this.ClearCache(category, existingPlaylists);
            this.SetCategoriesLastModified(category);
        }

        public List<PlaylistCategory> GetCategories(EditorialPlaylist playlist)
        {
            // This entry is cleared by SetCategories for this playlist and by any save or delete
            // of a category linked to it.
            var cacheKey = this.GetPlaylistCategoriesCacheKey(playlist.ID);
            var playlistCategories = this._cacheHandler.Get(cacheKey) as List<PlaylistCategory>;
            if (playlistCategories == null)
            {
                playlistCategories = this._playlistCategoryFactory.GetCategories(playlist);
                this._cacheHandler.Put(cacheKey, playlistCategories);
            }
            return playlistCategories;
        }

        /// <summary>
        /// Each playlist is looked up in the cache one key at a time, and only playlists with no
        /// cached entry are loaded in one batch query. Playlists without categories are left out of
        /// the result and not cached, so they are queried again on each call. Input playlists need
        /// distinct IDs, because Dictionary.Add throws on a repeated key when the repeated
        /// playlist's categories are cached.
        /// </summary>
        public async Task<Dictionary<int, List<PlaylistCategory>>> GetCategoriesAsync(IEnumerable<EditorialPlaylist> playlists)
        {
            var playlistCategories = new Dictionary<int, List<PlaylistCategory>>();

            var missingPlaylists = new List<EditorialPlaylist>();
            foreach (var playlist in playlists)
            {
                var cacheKey = this.GetPlaylistCategoriesCacheKey(playlist.ID);
                var cachedPlaylistCategories = this._cacheHandler.Get(cacheKey) as List<PlaylistCategory>;
                if (cachedPlaylistCategories != null)
                {
                    playlistCategories.Add(playlist.ID, cachedPlaylistCategories);
                }
                else
                {
                    missingPlaylists.Add(playlist);
                }
            }

            if (missingPlaylists.Any())
            {
                var missingCategories = await this._playlistCategoryFactory.GetCategoriesAsync(missingPlaylists);
                foreach (var missingCategory in missingCategories)
                {
                    var cacheKey = this.GetPlaylistCategoriesCacheKey(missingCategory.Key);
                    this._cacheHandler.Put(cacheKey, missingCategory.Value);
                    playlistCategories.Add(missingCategory.Key, missingCategory.Value);
                }
            }

            return playlistCategories;
        }

        public void SetCategories(EditorialPlaylist playlist, List<PlaylistCategory> categories)
        {
            this._playlistCategoryFactory.SetCategories(playlist, categories);
            // Only this playlist's entry is removed; the application's category list does not
            // depend on the links.
            this.ClearCache(playlist);
            this.SetPlaylistLastModified(playlist);
        }

        /// <summary>
        /// Records the change for the playlist's application. When that application is the global
        /// push application, it also records the change under a null application.
        /// </summary>
        private void SetPlaylistLastModified(EditorialPlaylist playlist)
        {
            this._lastModifiedManager.SetLastModifyDate(playlist.ApplicationID, EntityType.Playlist);
            if (playlist.ApplicationID == this._applicationInstanceManager.GetGlobalPushApplication().ID)
            {
                this._lastModifiedManager.SetLastModifyDate(null, EntityType.Playlist);
            }
        }

        /// <summary>
        /// Follows the same rule as SetPlaylistLastModified, for the PlaylistCategory entity type.
        /// </summary>
        private void SetCategoriesLastModified(PlaylistCategory category)
        {
            this._lastModifiedManager.SetLastModifyDate(category.ApplicationId, EntityType.PlaylistCategory);
            if (category.ApplicationId == this._applicationInstanceManager.GetGlobalPushApplication().ID)
            {
                this._lastModifiedManager.SetLastModifyDate(null, EntityType.PlaylistCategory);
            }
        }

        /// <summary>
        /// Removes the category list for the category's application and the category entry of each
        /// listed playlist.
        /// </summary>
        private void ClearCache(PlaylistCategory category, List<EditorialPlaylist> playlists)
        {
            this._cacheHandler.Remove(this.GetCategoryListCacheKey(category.ApplicationId));

            foreach (var playlist in playlists)
            {
                this.ClearCache(playlist);
            }
        }

        private void ClearCache(EditorialPlaylist playlist)
        {
            this._cacheHandler.Remove(this.GetPlaylistCategoriesCacheKey(playlist.ID));
        }

        /// <summary>
        /// The key contains PlaylistCategory's full type name and the application ID; changing the
        /// format leaves existing entries unread.
        /// </summary>
        private string GetCategoryListCacheKey(int applicationId)
        {
            return $"AllPlaylistCategories-{typeof(PlaylistCategory)}:6:{applicationId}";
        }

        private string GetPlaylistCategoriesCacheKey(int playlistId)
        {
            return $"CategoriesForPlaylist-{typeof(PlaylistCategory)}:6:{playlistId}";
        }

        public List<EditorialPlaylist> GetPlaylists(PlaylistCategory existingCategory)
        {
            return this._playlistCategoryFactory.GetPlaylists(existingCategory);
        }

        /// <summary>
        /// If Icon is set, the old image is deleted first. The stream is then stored under a fresh
        /// GUID-based png name, and the category is saved, which also clears caches and updates
        /// last-modified dates.
        /// </summary>
        public PlaylistCategory SetIcon(PlaylistCategory playlistCategory, System.IO.Stream requestStream)
        {
            var iconName = playlistCategory.Icon;
            if (!string.IsNullOrWhiteSpace(iconName))
            {
                this._imageFactory.DeleteImage(iconName);
            }

            iconName = this.GenerateIconFileName();
            this._imageFactory.SavePlaylistCategoryIcon(iconName, requestStream);
            playlistCategory.Icon = iconName;
            playlistCategory = this.SaveCategory(playlistCategory);
            return playlistCategory;
        }

        private string GenerateIconFileName()
        {
            return $"icon-{System.Guid.NewGuid()}.png";
        }

        public PlaylistCategoryIcon GetIcon(int id)
        {
            // Scans the cached icon list and returns null when no icon has this ID.
            return this.GetIcons().FirstOrDefault(i => i.ID == id);
        }

        public List<PlaylistCategoryIcon> GetIcons()
        {
            var cacheKey = this.GetCategoryIconCacheKey();
            var icons = this._cacheHandler.Get(cacheKey) as List<PlaylistCategoryIcon>;
            if (icons == null)
            {
                icons = this._playlistCategoryFactory.GetIcons();
                this._cacheHandler.Put(cacheKey, icons);
            }

            return icons;
        }

        private string GetCategoryIconCacheKey()
        {
            return $"AllPlaylistCategoryIcons-{typeof(PlaylistCategoryIcon)}:1";
        }


        public PlaylistCategoryIcon SaveIcon(PlaylistCategoryIcon icon)
        {
            icon = this._playlistCategoryFactory.SaveIcon(icon);
            // Icons are not tied to an application here, so the date is recorded with a null
            // application.
            this._lastModifiedManager.SetLastModifyDate(null, EntityType.PlaylistCategoryIcon);
            this.ClearCache(icon);

            return icon;
        }

        /// <summary>
        /// All icons share one cache key, so the argument is not used and the whole list is
        /// reloaded on the next GetIcons call.
        /// </summary>
        private void ClearCache(PlaylistCategoryIcon category)
        {
            var cacheKey = this.GetCategoryIconCacheKey();
            this._cacheHandler.Remove(cacheKey);
        }

        public void DeleteIcon(PlaylistCategoryIcon icon)
        {
            // Uses the same order as SaveIcon: database, then last-modified date, then cache.
            this._playlistCategoryFactory.DeleteIcon(icon);
            this._lastModifiedManager.SetLastModifyDate(null, EntityType.PlaylistCategoryIcon);
            this.ClearCache(icon);
        }
    }
}
