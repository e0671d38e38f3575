/*
 * Middle layer of a search response, pointing at the Artistmatches list.
 */
namespace Sony.Norraro.PlaylistGeneration.MusicInfoStore.LastFm
{
    public class ArtistSearchResults
    {
        public Artistmatches ArtistMatches { get; set; }
    }
}
