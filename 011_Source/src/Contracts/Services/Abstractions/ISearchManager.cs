using System.Collections.Generic;
using System.Threading.Tasks;
using Sony.Norraro.Contracts.Entities;
using Sony.Norraro.Contracts.Entities.Genre;

namespace Sony.Norraro.Contracts.Abstractions
{
    public interface ISearchManager
    {
        /// <summary>
        /// Indexes (or reindexes) editorial playlists.
        /// </summary>
        /// <param name="playlists">
        /// The playlists to be indexed.
        /// </param>
        /// <param name="playlistCategories">
        /// All the categories and their playlist IDs for the current Application.
        /// </param>
        Task IndexPlaylistsAsync(IEnumerable<ExtendedEditorialPlaylist> playlists, IDictionary<int, List<PlaylistCategory>> playlistCategories);

        /// <summary>
        /// Removes playlists from the index.
        /// </summary>
        /// <param name="editorialPlaylists">
        /// The playlists to be removed.
        /// </param>
        Task DeletePlaylistsFromIndexAsync(IEnumerable<IEditorialPlaylist> editorialPlaylists);

        /// <summary>
        /// Indexes tags (genres).
        /// </summary>
        /// <param name="tags">
        /// The tags to index.
        /// </param>
        Task IndexTagsAsync(IEnumerable<Genre> tags);

        /// <summary>
        /// Indexes Spotify releases.
        /// </summary>
        /// <param name="releases">
        /// The releases to index.
        /// </param>
        /// <returns>
        /// The <see cref="Task"/>.
        /// </returns>
        Task IndexReleasesAsync(IEnumerable<Release> releases);

        /// <summary>
        /// Removes Spotify releases from the index.
        /// </summary>
        /// <param name="releases">
        /// The releases to remove.
        /// </param>
        /// <returns>
        /// The <see cref="Task"/>.
        /// </returns>
        Task DeleteReleasesFromIndexAsync(IEnumerable<Release> releases);
        Task IndexDeezerReleasesAsync(IEnumerable<DeezerRelease> releases);
        Task DeleteDeezerReleasesAsync(IEnumerable<DeezerRelease> releases);
    }
}
