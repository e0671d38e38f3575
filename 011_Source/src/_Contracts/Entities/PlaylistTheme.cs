/*
 * PetaPoco row for tblPlaylistTheme: a named, per-application theme with a description, background
 * colours and a header image file name. ExplicitColumns limits the mapping to properties with
 * Column attributes, and the key intId is auto-incremented.
 */
using System;
using PetaPoco;

namespace Sony.Norraro.Contracts.Entities
{
    [Serializable]
    [TableName("tblPlaylistTheme")]
    [PrimaryKey("intId", autoIncrement = true)]
    [ExplicitColumns]
    public class PlaylistTheme
    {
        [Column("intId")]
        public int ID { get; set; }

        [Column("strName")]
        public string Name { get; set; }

        [Column("blnActive")]
        public bool Active { get; set; }

        [Column("intApplicationId")]
        public int ApplicationId { get; set; }

        [Column("strDescription")]
        public string Description { get; set; }

        [Column("strBackgroundColor")]
        public string BackgroundColor { get; set; }

        [Column("strHeaderBackgroundColor")]
        public string HeaderBackgroundColor { get; set; }

        [Column("strHeaderImageFilename")]
        public string HeaderImageFilename { get; set; }
    }
}
