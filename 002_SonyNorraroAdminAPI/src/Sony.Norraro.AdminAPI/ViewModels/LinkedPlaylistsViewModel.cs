/*
 * Ties one playlist container ID to a list of playlists, each given by a music service ID and a
 * playlist ID.
 */
using System.Collections.Generic;

namespace Sony.Norraro.AdminAPI.ViewModels
{
    public class LinkedPlaylistsViewModel
    {
        public int PlaylistContainerId { get; set; }
        public List<LinkedPlaylist> LinkedPlaylists { get; set; }
    }

    public class LinkedPlaylist
    {
        public int MusicServiceId { get; set; }
        public string PlaylistId { get; set; }
    }
}
