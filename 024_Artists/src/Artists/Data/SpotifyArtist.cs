/*
 * Maps rows of tblSpotifyArtist to an artist id and name.
 */
using PetaPoco;

namespace Sony.Norraro.Spotify.Artists.Data
{
    [TableName("tblSpotifyArtist")]
    public class SpotifyArtist
    {
        public string ArtistId { get; set; }
        public string Name { get; set; }
    }
}
