/*
 * Fills a playlist synchronization's source fields from the Spotify playlist it reads from. The
 * method finds the playlist ID in the stored link, fetches the playlist, and stores its largest
 * image. It changes the passed object in place; saving it is left to the caller.
 */
using Sony.Norraro.Applications;
using Sony.Norraro.Contracts.Entities;
using Sony.Norraro.PlaylistSynchronization;
using Sony.Norraro.PlaylistSynchronization.Data;
using Sony.Norraro.SpotifyImages;
using Sony.Norraro.SpotifyWebAPI;

using System.Linq;
using System.Threading.Tasks;

namespace Sony.Norraro.AdminAPI.BusinessLogic
{
    public class PlaylistSynchronizationLogic
    {
        private readonly ApplicationInstanceManager _applicationInstanceManager;
        private readonly SpotifyWebApi _spotifyWebApi;
        private readonly ServiceAccountManager _serviceAccountManager;
        private readonly SpotifyImageDownloader _spotifyImageHandler;

        public PlaylistSynchronizationLogic(
            ApplicationInstanceManager applicationInstanceManager,
            ServiceAccountManager serviceAccountManager,
            SpotifyImageDownloader spotifyImageHandler,
            SpotifyWebApi spotifyWebApi)
        {
            _applicationInstanceManager = applicationInstanceManager;
            _serviceAccountManager = serviceAccountManager;
            _spotifyImageHandler = spotifyImageHandler;
            _spotifyWebApi = spotifyWebApi;
        }

        public async Task GetSourceData(PlaylistSynchronization.Data.PlaylistSynchronization playlistSynchronization)
        {
            var spotifyLink = new SpotifyLink(playlistSynchronization.FromPlaylistId, false);
            // FromPlaylistId may hold a full Spotify link; only the extracted playlist ID is
            // passed to the Web API and the image store.
            var playlistId = spotifyLink.ExtractPlaylistID();

            var playlist = await _spotifyWebApi.GetPlaylistByIdAsync(playlistId, null, null);
            // When the playlist is not found, the source fields keep their previous values and no
            // error is raised.
            if (playlist != null)
            {
                // A playlist with no images, or a null list, passes a null URL to the downloader.
                var imageFileName = await _spotifyImageHandler.StoreLargestPlaylistImageAsync(playlistId, playlist.images?.FirstOrDefault()?.url);

                playlistSynchronization.SourceTitle = playlist.name;
                playlistSynchronization.SourceImage = imageFileName;
                playlistSynchronization.SourceTrackCount = playlist.Tracks.total;
            }
        }
    }
}
