using MySql.Data.MySqlClient;
using PetaPoco;
using System;
using System.Linq;
using System.Text;

namespace Sony.Norraro.Contracts.Entities.Genre
{
    [Serializable]
    [TableName("tblGenre")]
    [PrimaryKey("intID")]
    [ExplicitColumns]
    public class Genre
    {
        public Genre()
        {
        }
        
        public Genre(MySqlDataReader reader)
        {
            ID = reader.GetInt32(0);
            ApplicationID = reader.GetInt32(1);
            Name = reader.GetString(2);
            LastFMTag = reader.GetString(3);
            Active = reader.GetBoolean(4);
            GenreCategoryID = reader.GetInt32(5);
        }

        /// <summary>
        /// Genre ID
        /// </summary>
        [Column("intID")]
        public int ID { get; set; }

        /// <summary>
        /// True/False
        /// </summary>
        [Column("blnActive")]
        public bool Active { get; set; }

        /// <summary>
        /// Genre Name
        /// </summary>
        [Column("strName")]
        public string Name { get; set; }

        /// <summary>
        /// Application Id (matches intID in tblApplicationInstance)
        /// </summary>
        [Column("intApplicationInstanceID")]
        public int ApplicationID { get; set; }

        /// <summary>
        /// Related last.fm tag (used for matching an artist's tags to the editorial tags
        /// </summary>
        [Column("strLastFmTag")]
        public string LastFMTag { get; set; }

        /// <summary>
        /// References the id from the tblGenreCategory
        /// </summary>
        [Column("intCategoryID")]
        public int GenreCategoryID { get; set; }
    }
}
