/*
 * Loads editorial playlists, splits them into groups of up to 25 with MoreLinq's Batch, and for
 * each group fetches extended playlist attributes and categories before passing both to the search
 * manager for indexing. Errors are caught at two levels. If one batch fails, it is logged and
 * skipped, and later batches still run. Anything thrown outside the batch callback is logged once
 * for the whole run. ExecuteAsync returns null rather than a task log.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using MoreLinq;
using NLog;
using Sony.Norraro.Contracts.Entities;
using Sony.Norraro.Core.EditorialPlaylists;
using Sony.Norraro.ErrorLogging;
using Sony.Norraro.Globalization;
using Sony.Norraro.Search;
using Sony.Norraro.Utility.Extensions;

namespace Sony.Norraro.Tasks.Tasks.Spotify
{
    public class IndexEditorialPlaylists : IScheduledTask
    {
        private readonly EditorialPlaylistManager _editorialPlaylistManager;
        private readonly PlaylistCategoryManager _playlistCategoryManager;
        private readonly SearchManager _searchManager;
        private readonly Logger _logger;

        public IndexEditorialPlaylists(EditorialPlaylistManager editorialPlaylistManager, PlaylistCategoryManager playlistCategoryManager, SearchManager searchManager)
        {
            _editorialPlaylistManager = editorialPlaylistManager;
            _playlistCategoryManager = playlistCategoryManager;
            _searchManager = searchManager;
            _logger = LogManager.GetLogger("IndexEditorialPlaylists");
        }

        public async Task<ScheduledTaskLog> ExecuteAsync(Guid scheduledTaskLogId)
        {
            var playlists = await _editorialPlaylistManager.GetEditorialPlaylistsAsync(null, false, true);
            await IndexPlaylistsAsync(playlists);
            return null;
        }

        private async Task IndexPlaylistsAsync(List<EditorialPlaylist> sonyPlaylists)
        {
            try
            {
                _logger.Debug("Begin indexing playlists");

                // Batch yields chunks of at most 25, with the last chunk holding the remainder: 60
                // playlists give batches of 25, 25 and 10. An empty list gives no batches, so only
                // the two debug lines are written.
                await sonyPlaylists.Batch(25).ForEachAsync(1,
                    async playlistBatch =>
                    {
                        try
                        {
                            var extendedPlaylistAttributes = await _editorialPlaylistManager
                                .GetPlaylistAttributesAsync(playlistBatch);

                            var categories = await _playlistCategoryManager.GetCategoriesAsync(playlistBatch);

                            // Attributes and categories both come from the same batch, and both
                            // are fetched before the index call that receives them.
                            await _searchManager.IndexPlaylistsAsync(extendedPlaylistAttributes, categories);
                        }
                        catch (Exception ex)
                        {
                            _logger.Error(ex, "Error when indexing playlist batch.");
                            ErrorLoggingManager.Instance.LogError(ex);
                        }
                    });

                _logger.Debug("Done indexing playlists");
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Could not index playlists");
                ErrorLoggingManager.Instance.LogError(ex);
            }
        }
    }
}
