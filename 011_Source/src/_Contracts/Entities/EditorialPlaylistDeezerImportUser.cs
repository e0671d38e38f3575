/*
 * PetaPoco entity for tblEditorialPlaylistDeezerImportUser, keyed by the auto-incremented intId,
 * pairing a Deezer user id with an application id.
 */
using System;
using PetaPoco;

namespace Sony.Norraro.Contracts.Entities
{
    [Serializable]
    [TableName("tblEditorialPlaylistDeezerImportUser")]
    [PrimaryKey("intId", autoIncrement = true)]
    public class EditorialPlaylistDeezerImportUser
    {
        [Column("intId")]
        public int ID { get; set; }

        [Column("intDeezerUserId")]
        public long UserId { get; set; }

        [Column("intApplicationId")]
        public int ApplicationID { get; set; }
    }
}
