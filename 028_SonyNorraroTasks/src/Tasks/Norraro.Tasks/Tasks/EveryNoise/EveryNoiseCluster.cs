
/*
 * Maps a release-cluster row, whose auto-increment Id is assigned by the database on insert.
 */
namespace Sony.Norraro.Tasks.Tasks.EveryNoise
{
    [PetaPoco.TableName("tblSpotifyReleaseCluster")]
    [PetaPoco.PrimaryKey("Id", autoIncrement = true)]
    public class EveryNoiseCluster
    {
        public int Id { get; set; }
        public System.DateTime Date { get; set; }
        public int Order { get; set; }
    }
}
