
/*
 * Maps one album-to-cluster row, linked to its cluster through ClusterId.
 */
namespace Sony.Norraro.Tasks.Tasks.EveryNoise
{
    [PetaPoco.TableName("tblSpotifyReleaseClusterRelease")]
    public class EveryNoiseClusterRelease
    {
        public int ClusterId { get; set; }
        public string AlbumId { get; set; }
    }
}
