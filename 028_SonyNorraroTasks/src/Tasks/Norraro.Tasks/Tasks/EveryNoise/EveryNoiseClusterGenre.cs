
/*
 * Maps one genre-to-cluster row, linked to its cluster through ClusterId.
 */
namespace Sony.Norraro.Tasks.Tasks.EveryNoise
{
    [PetaPoco.TableName("tblSpotifyReleaseClusterGenre")]
    public class EveryNoiseClusterGenre
    {
        public int ClusterId { get; set; }
        public string Genre { get; set; }
    }
}
