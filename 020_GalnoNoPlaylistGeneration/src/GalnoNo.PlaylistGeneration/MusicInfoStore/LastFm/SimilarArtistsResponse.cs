/*
 * Outer wrapper holding the SimilarArtistsList of a similar-artists response.
 */
namespace Sony.Norraro.PlaylistGeneration.MusicInfoStore.LastFm
{
    public class SimilarArtistsResponse
    {
	    public SimilarArtistsList SimilarArtists { get; set; }
    }
}
