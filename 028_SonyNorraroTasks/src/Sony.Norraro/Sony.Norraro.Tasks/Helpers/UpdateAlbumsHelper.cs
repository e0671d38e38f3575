/*
 * Splits the album ids into batches of 20 with MoreLinq's Batch and passes them to ForEachAsync
 * together with the value 5. For each batch it fetches album details from the web API, then saves
 * each album's smallest image. It then stores the returned filename on that album's record.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MoreLinq;
using NLog;
using Sony.Norraro.Playlists.Spotify;
using Sony.Norraro.SpotifyImages;
using Sony.Norraro.SpotifyWebAPI;
using Sony.Norraro.Utility.Extensions;

namespace Sony.Norraro.Tasks.Helpers
{
    public class UpdateAlbumsHelper
    {
        private readonly SpotifyAlbumManager _spotifyAlbumManager;
        private readonly SpotifyWebApi _spotifyWebApi;
        private readonly SpotifyImageDownloader _spotifyImageHandler;
        private readonly Logger _logger;

        public UpdateAlbumsHelper(SpotifyAlbumManager spotifyAlbumManager, SpotifyWebApi spotifyWebApi, SpotifyImageDownloader spotifyImageHandler)
        {
            _spotifyAlbumManager = spotifyAlbumManager;
            _spotifyWebApi = spotifyWebApi;
            _spotifyImageHandler = spotifyImageHandler;
            _logger = LogManager.GetLogger(nameof(UpdateAlbumsHelper));
        }

        public async Task SaveSpotifyAlbumImagesAsync(List<string> albumIds)
        {
            await albumIds.Batch(20).ForEachAsync(5, async batch =>
            {
                var albumInfos = await _spotifyWebApi.GetAllAlbumInfoAsync(batch.ToList());
                // Albums in one batch are handled one after another, so each image is saved before
                // its album row is updated.
                foreach (var album in albumInfos)
                {
                    _logger.Debug("Getting image for " + album.id);
                    var filename = await _spotifyImageHandler.SaveSmallestAlbumImageAsync(album);
                    await _spotifyAlbumManager.UpdateAlbumImageAsync(album.id, filename);
                }
            });
        }
    }
}
