/*
 * Declares the contract for storing, loading and deleting editorial playlists, their genre matches
 * and similar-artist data; the implementation and its storage are not part of this interface.
 */
using Sony.Norraro.Contracts.Entities;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Sony.Norraro.Core.EditorialPlaylists
{
    public interface IEditorialPlaylistFactory
    {
        EditorialPlaylist AddEditorialPlaylist(EditorialPlaylist pl);
        void UpdateEditorialPlaylist(EditorialPlaylist pl);
        /// <summary>
        /// Deletion is asynchronous, while add and update are synchronous.
        /// </summary>
        Task DeleteEditorialPlaylistAsync(EditorialPlaylist playlist);
        Task SetEditorialPlaylistGenresAsync(EditorialPlaylist playlist, List<Contracts.Entities.Genre.GenreMatch> genreMatches);
        /// <summary>
        /// lightWeight defaults to false when callers omit it.
        /// </summary>
        Task<List<EditorialPlaylist>> GetEditorialPlaylistsAsync(Application application, bool onlyActive, bool lightWeight = false);
        Task<Dictionary<string, string>> GetUniqueSonySpotifyPlaylistsAsync();
        Task<EditorialPlaylist> GetEditorialPlaylistAsync(int editorialPlayListId);
        /// <summary>
        /// Three GetEditorialPlaylistsAsync overloads, plus GetEditorialPlaylistsByIdAsync, select
        /// playlists by different keys: an application, a Spotify username with an application id,
        /// or a list of URIs or ids.
        /// </summary>
        Task<List<EditorialPlaylist>> GetEditorialPlaylistsAsync(string spotifyUsername, int applicationId);
        Task<Dictionary<int, List<Contracts.Entities.Genre.GenreMatch>>> GetPlaylistGenresAsync(List<EditorialPlaylist> editorialPlaylists);
        Task<Dictionary<string, List<SimilarArtistMatch>>> GetArtistsAsync(List<string> playlistIds);
        void UpdatePlaylistImportFields(EditorialPlaylist playlist);
        Task<List<EditorialPlaylist>> GetEditorialPlaylistsAsync(List<string> playlistUris);
        Task<List<EditorialPlaylist>> GetEditorialPlaylistsByIdAsync(List<string> playlistIds);
    }
}
