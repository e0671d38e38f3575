/*
 * PetaPoco row keyed by PlaylistId with autoIncrement off, so the caller must supply the id on
 * insert.
 */
using PetaPoco;

namespace Sony.Norraro.Contracts.Entities
{
    [TableName("tblSpotifyNewMusicFridayPlaylist")]
    [PrimaryKey("PlaylistId", autoIncrement = false)]
    public class SpotifyNewMusicFridayPlaylist
    {
        public string PlaylistId { get; set; }

        public string Market { get; set; }
    }
}
