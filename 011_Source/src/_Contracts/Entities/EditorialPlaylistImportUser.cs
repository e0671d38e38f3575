/*
 * PetaPoco row for tblEditorialPlaylistImportUser: a Spotify user name stored in
 * strSpotifyUserName for one application id, keyed by an auto-incremented intId.
 */
using System;
using PetaPoco;

namespace Sony.Norraro.Contracts.Entities
{
    [Serializable]
    [TableName("tblEditorialPlaylistImportUser")]
    [PrimaryKey("intId", autoIncrement = true)]
    public class EditorialPlaylistImportUser
    {
        [Column("intId")]
        public int ID { get; set; }

        [Column("strSpotifyUserName")]
        public string Username { get; set; }

        [Column("intApplicationId")]
        public int ApplicationID { get; set; }
    }
}
