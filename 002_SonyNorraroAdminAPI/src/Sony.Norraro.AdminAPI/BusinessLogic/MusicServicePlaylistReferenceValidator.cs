/*
 * Checks that a playlist reference names a playlist ID and a music service ID of at least 1.
 */
using Sony.Norraro.Contracts.Entities;

using System.Threading.Tasks;

namespace Sony.Norraro.AdminAPI.BusinessLogic
{
    public class MusicServicePlaylistReferenceValidator
    {
        public async Task<bool> IsValidMusicServicePlaylistReferenceAsync(MusicServicePlaylistReference playlist)
        {
            // A null reference and a null PlaylistId are both rejected.
            if (playlist?.PlaylistId == null) return false;
            if (playlist.MusicServiceId < 1) return false;
            return true;
        }
    }
}
