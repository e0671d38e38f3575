/*
 * Top-level wrapper holding the single Artist of an artist info response.
 */
namespace Sony.Norraro.PlaylistGeneration.MusicInfoStore.LastFm
{
    public class ArtistInfoResponse
    {
        public Artist Artist { get; set; }
    }
}
