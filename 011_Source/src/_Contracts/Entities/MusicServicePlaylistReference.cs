/*
 * Identifies a playlist by its id string together with a numeric music service id.
 */
namespace Sony.Norraro.Contracts.Entities
{
    public class MusicServicePlaylistReference
    {
        /// <summary>
        /// Leaves PlaylistId null and MusicServiceId zero, for callers that set them afterwards.
        /// </summary>
        public MusicServicePlaylistReference()
        {
        }

        public MusicServicePlaylistReference(string playlistId, int musicServiceId)
        {
            PlaylistId = playlistId;
            MusicServiceId = musicServiceId;
        }

        public string PlaylistId { get; set; }

        public int MusicServiceId { get; set; }
    }
}
