/*
 * PetaPoco entity for tblSpotifyPersonalizedPlaylist that holds only a caller-assigned string
 * playlist key.
 */
using PetaPoco;

namespace Sony.Norraro.Contracts.Entities
{
    [TableName("tblSpotifyPersonalizedPlaylist")]
    [PrimaryKey("PlaylistId", AutoIncrement = false)]
    public class SpotifyPersonalizedPlaylist
    {
        public string PlaylistId { get; set; }

    }
}
