/*
 * Fills in missing Spotify album data in two passes, run one after the other. The first pass reads
 * from tblSpotifyAlbum the IDs of albums with no small image filename. It fetches album info from
 * the Spotify Web API in batches of 20, saves each album's smallest image and stores the filename.
 * The second pass reads the IDs of albums with any of five metadata columns null, and saves the
 * fetched album properties in batches of 100. Both passes catch errors per batch: a failed batch
 * is logged and skipped while the others continue, and its rows still match the same query on a
 * later run.
 */
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using MoreLinq;
using MySql.Data.MySqlClient;
using NLog;
using Sony.Norraro.Contracts.Entities;
using Sony.Norraro.Database;
using Sony.Norraro.ErrorLogging;
using Sony.Norraro.Globalization;
using Sony.Norraro.Playlists.Spotify;
using Sony.Norraro.SpotifyImages;
using Sony.Norraro.SpotifyWebAPI;
using Sony.Norraro.Utility.Extensions;

namespace Sony.Norraro.Tasks.Tasks.Spotify
{
    public class SpotifyAlbumDataTask: IScheduledTask
    {
        private readonly SpotifyAlbumManager _spotifyAlbumManager;
        private readonly SpotifyWebApi _spotifyWebApi;
        private readonly SpotifyImageDownloader _spotifyImageHandler;
        private Logger _logger;

        public SpotifyAlbumDataTask(SpotifyAlbumManager spotifyAlbumManager, SpotifyWebApi spotifyWebApi, SpotifyImageDownloader spotifyImageHandler)
        {
            _spotifyAlbumManager = spotifyAlbumManager;
            _spotifyWebApi = spotifyWebApi;
            _spotifyImageHandler = spotifyImageHandler;
            _logger = LogManager.GetLogger("SpotifyAlbumDataTask");
        }

        public async Task<ScheduledTaskLog> ExecuteAsync(System.Guid scheduledTaskLogId)
        {
            // The image pass finishes before the property pass starts. Each pass reads its own ID
            // list, and the property query does not look at the image column.
            await SaveSpotifyAlbumImagesAsync();
            await SetSpotifyTrackPropertiesAsync();
            return null;
        }

        private async Task SaveSpotifyAlbumImagesAsync()
        {
            try
            {
                var albumIds = await GetAlbumIdsWithMissingImageAsync();

                _logger.Debug($"Will fetch image for {albumIds.Count} albums");

                // With 45 IDs, Batch(20) gives batches of 20, 20 and 5, and each batch is passed
                // to a single GetAllAlbumInfoAsync call.
                await albumIds.Batch(20).ForEachAsync(15, async batch =>
                {
                    try
                    {
                        var albumInfos = await _spotifyWebApi.GetAllAlbumInfoAsync(batch.ToList());
                        // Albums in a batch are processed one after another. An exception on one
                        // album skips the rest of that batch, and those albums keep a null
                        // filename until a later run.
                        foreach (var album in albumInfos)
                        {
                            _logger.Debug("Getting image for " + album.id);

                            var filename = await _spotifyImageHandler.SaveSmallestAlbumImageAsync(album);

                            _logger.Debug("Saving image filename for " + album.id);

                            await _spotifyAlbumManager.UpdateAlbumImageAsync(album.id, filename);
                        }
                    }
                    catch (System.Exception ex)
                    {
                        _logger.Error(ex);
                        ErrorLoggingManager.Instance.LogError(ex);
                    }
                });
            }
            catch (System.Exception ex)
            {
                ErrorLoggingManager.Instance.LogError(ex);
                _logger.Error(ex, "Could not load acoustic details for tracks. Exception: {1}", ex);
            }
        }

        private async Task SetSpotifyTrackPropertiesAsync()
        {
            try
            {

                var albumIds = await GetAlbumIdsWithMissingDataAsync();

                _logger.Debug($"Will fetch album data for {albumIds.Count} albums");

                // Batches here hold up to 100 IDs, so 250 IDs give batches of 100, 100 and 50.
                await albumIds.Batch(100).ForEachAsync(5, async batch =>
                {
                    try
                    {
                        var albumInfos = await _spotifyWebApi.GetAllAlbumInfoAsync(batch.ToList());
                        foreach (var album in albumInfos)
                        {
                            _logger.Debug("Saving album data for " + album.id);

                            await _spotifyAlbumManager.UpdateAlbumPropertiesAsync(album);
                        }
                    }
                    catch (System.Exception ex)
                    {
                        _logger.Error(ex);
                        ErrorLoggingManager.Instance.LogError(ex);
                    }
                });
            }
            catch (System.Exception ex)
            {
                ErrorLoggingManager.Instance.LogError(ex);
                _logger.Error(ex, "Error when loading album data. Exception: {1}", ex);
            }
        }

        public async Task<List<string>> GetAlbumIdsWithMissingImageAsync()
        {
            var albumIds = new List<string>();

            using (var conn = await DatabaseHandler.GetOpenReadOnlyConnectionAsync())
            {
                // Only rows with a NULL SmallImageFilename are returned, so an album drops out of
                // this query once that column has been set.
                var cmd = new MySqlCommand("SELECT AlbumId FROM tblSpotifyAlbum WHERE SmallImageFilename IS NULL",
                    conn);

                var reader = await cmd.ExecuteReaderAsync();

                while (await reader.ReadAsync())
                {
                    // GetString reads column 0 as a string and throws if AlbumId is NULL.
                    albumIds.Add(reader.GetString(0));
                }

                // The reader is closed explicitly before the using block disposes the connection.
                reader.Close();
            }
            return albumIds;
        }

        public async Task<List<string>> GetAlbumIdsWithMissingDataAsync()
        {
            var albumIds = new List<string>();

            using (var conn = await DatabaseHandler.GetOpenReadOnlyConnectionAsync())
            {
                // An album is selected if any one of the five metadata columns is NULL, so an
                // album missing only its label is fetched again in full and all its properties are
                // saved.
                var cmd = new MySqlCommand(
                    "SELECT AlbumId FROM tblSpotifyAlbum WHERE Popularity IS NULL OR Copyright IS NULL OR Label IS NULL OR ReleaseDate IS NULL OR ReleaseDatePrecision IS NULL",
                    conn);

                var reader = await cmd.ExecuteReaderAsync();

                while (await reader.ReadAsync())
                {
                    albumIds.Add(reader.GetString(0));
                }

                reader.Close();
            }
            return albumIds;
        }
    }
}
