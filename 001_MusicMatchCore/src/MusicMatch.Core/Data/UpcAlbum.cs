/*
 * Maps rows of the tblSonyUPCRegion table through PetaPoco, pairing a UPC with a music service, a
 * region and a release type id.
 */
using Sony.Norraro.Contracts.Definitions;
using PetaPoco;

namespace Sony.Norraro.Tasks.Tasks.SonyReleases
{
    [TableName("tblSonyUPCRegion")]
    public class UpcAlbum
    {
        public string UPC { get; set; }
        public MusicService MusicServiceId { get; set; }
        public string Region { get; set; }
        public int ReleaseTypeId { get; set; }
    }
}
