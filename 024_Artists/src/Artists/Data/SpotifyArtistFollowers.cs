/*
 * Maps tblSpotifyArtistFollowers rows, holding one follower count per artist.
 */
using PetaPoco;

namespace Sony.Norraro.Spotify.Artists.Data
{
    [TableName("tblSpotifyArtistFollowers")]
    [PrimaryKey("ArtistId", autoIncrement = false)]
    public class SpotifyArtistFollowers
    {
        public string ArtistId { get; set; }
        public int Followers { get; set; }
    }
}
