/*
 * Holds three curator type strings and a PetaPoco-mapped row class for tblAppleMusicCurator, keyed
 * on Id, whose CuratorType column is a plain string filled by the caller.
 */
using PetaPoco.Business;
using PetaPoco;

namespace Sony.Norraro.AppleMusic.Curators
{
    public static class AppleMusicCuratorType
    {
        public static string AppleCurator = "apple-curators";
        public static string Artists = "artists";
        public static string Curator = "curators";
    }

    [TableName("tblAppleMusicCurator")]
    [PrimaryKey("Id")]
    public class AppleMusicCurator
    {
        public long Id { get; set; }
        public string Name { get; set; }
        public string CuratorType { get; set; }
        public string CuratorLink { get; set; }
    }
}
