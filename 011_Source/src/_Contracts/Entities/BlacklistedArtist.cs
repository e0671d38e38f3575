/*
 * PetaPoco row for tblBlacklistArtist: an artist name scoped to one application id, with an
 * auto-incremented key.
 */
using System;
using PetaPoco;

namespace Sony.Norraro.Contracts.Entities
{
    [Serializable]
    [TableName("tblBlacklistArtist")]
    [PrimaryKey("intId", autoIncrement = true)]
    public class BlacklistedArtist
    {
        public const string Version = "1";

        [Column("intId")]
        public int ID { get; set; }

        [Column("strName")]
        public string ArtistName { get; set; }

        [Column("intApplicationId")]
        public int ApplicationID { get; set; }
    }
}
