/*
 * Wraps the Topartists list for a geographic top-artists response.
 */
namespace Sony.Norraro.PlaylistGeneration.MusicInfoStore.LastFm
{
    public class GeoTopArtistsResponse
    {
	    public Topartists TopArtists { get; set; }
    }
}
