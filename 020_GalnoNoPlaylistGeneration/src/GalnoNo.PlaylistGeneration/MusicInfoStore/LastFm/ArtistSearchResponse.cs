/*
 * Outer wrapper whose Results lead to the artists matched by a search.
 */
namespace Sony.Norraro.PlaylistGeneration.MusicInfoStore.LastFm
{
    public class ArtistSearchResponse
    {
        public ArtistSearchResults Results { get; set; }
    }
}
