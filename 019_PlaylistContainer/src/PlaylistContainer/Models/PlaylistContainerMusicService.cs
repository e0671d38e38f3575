/*
 * Holds one link row: which container a playlist on a given music service belongs to.
 */
namespace Sony.Norraro.PlaylistContainer.Models
{
    public class PlaylistContainerMusicService
    {
        public int PlaylistContainerId { get; set; }
        public string PlaylistId { get; set; }
        public int MusicServiceId { get; set; }
    }
}
