/*
 * Holds one container row's id, name and market, plus a list property for its member playlists.
 */
using System.Collections.Generic;

namespace Sony.Norraro.PlaylistContainer.Models
{
    public class PlaylistContainer
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string Market { get; set; }
        public List<PlaylistContainerMusicService> Playlists { get; set; }
    }
}
