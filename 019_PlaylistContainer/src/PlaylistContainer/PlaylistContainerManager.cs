using Sony.Norraro.Contracts.Definitions;
using Sony.Norraro.PlaylistContainer.Models;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Sony.Norraro.PlaylistContainer
{
    public class PlaylistContainerManager
    {
        private readonly PlaylistContainerFactory _playlistContainerFactory;

        public PlaylistContainerManager(PlaylistContainerFactory playlistContainerFactory)
        {
            _playlistContainerFactory = playlistContainerFactory;
        }

        /// <summary>
        /// Gets a playlist container or create one when it didn't exist already.
        /// </summary>
        /// <param name="playlistId">ID of the identifying playlist</param>
        /// <param name="musicServiceId">ID of the MusicService the playlist resides in</param>
        /// <returns>an existing or newly <c>PlaylistContainer</c> instance</returns>
        public async Task<Models.PlaylistContainer> GetOrCreatePlaylistContainer(string playlistId, int musicServiceId)
        {
            return await _playlistContainerFactory.GetOrCreatePlaylistContainerAsync(playlistId, musicServiceId);
        }

        public async Task<Models.PlaylistContainer> GetPlaylistContainerAsync(string playlistId, int musicServiceId)
        {
            return await _playlistContainerFactory.GetPlaylistContainerAsync(playlistId, musicServiceId);
        }

        public async Task UpdatePlaylistContainerAsync(Models.PlaylistContainer container)
        {
            await _playlistContainerFactory.UpdatePlaylistContainerMetaDataAsync(container);
        }

        /// <summary>
        /// Adds a link between two playlists.
        /// </summary>
        /// <param name="sourcePlaylistId">ID of the source playlist</param>
        /// <param name="sourceMusicServiceId">ID of the MusicService the source playlist resides in</param>
        /// <param name="linkedPlaylistId">ID of the linked playlist</param>
        /// <param name="linkedMusicServiceId">ID of the MusicService the end playlist resides in</param>
        /// <param name="playlistName">name of the new playlist container</param>
        public async Task AddPlaylistLinkAsync(string sourcePlaylistId, int sourceMusicServiceId, string linkedPlaylistId, int linkedMusicServiceId, string playlistName = null)
        {
            await _playlistContainerFactory.AddPlaylistLinkAsync(sourcePlaylistId, sourceMusicServiceId, linkedPlaylistId, linkedMusicServiceId, playlistName);
        }

        /// <summary>
        /// Gets all playlists linked to a playlist.
        /// </summary>
        /// <param name="playlistId">ID of the source playlist</param>
        /// <param name="musicServiceId">ID of the MusicService the source playlist resides in</param>
        public async Task<List<PlaylistContainerMusicService>> GetLinkedPlaylistsAsync(string playlistId, int musicServiceId)
        {
            return await _playlistContainerFactory.GetLinkedPlaylistsAsync(playlistId, musicServiceId);
        }

        /// <summary>
        /// Gets all playlists linked to a playlist.
        /// </summary>
        /// <param name="playlistContainerId">ID of the identifying playlist container</param>
        public async Task<List<PlaylistContainerMusicService>> GetLinkedPlaylistsAsync(int playlistContainerId)
        {
            return await _playlistContainerFactory.GetLinkedPlaylistsAsync(playlistContainerId);
        }

        public async Task DeleteLinkedPlaylistAsync(int playlistContainerId, string playlistId, int musicServiceId)
        {
            await _playlistContainerFactory.DeleteLinkedPlaylistAsync(playlistContainerId, playlistId, musicServiceId);
        }

        public async Task<string> GetPlaylistMarketAsync(string playlistId, MusicService musicService)
        {
            return await _playlistContainerFactory.GetPlaylistMarketAsync(playlistId, musicService);
        }

        public async Task<Dictionary<string, string>> GetPlaylistMarketMappingsAsync(MusicService musicService)
        {
            return await _playlistContainerFactory.GetPlaylistMarketMappingsAsync(musicService);
        }

        public async Task SetPlaylistMarketAsync(string playlistId, MusicService musicService, string market)
        {
            await _playlistContainerFactory.SetPlaylistMarketAsync(playlistId, musicService, market);
        }
    }
}
