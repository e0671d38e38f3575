/*
 * Maps rows of tblGenreCategory, keyed by intID, to objects through PetaPoco; ExplicitColumns
 * limits mapping to the properties marked with Column.
 */
using PetaPoco;
using System;

namespace Sony.Norraro.Contracts.Entities.Genre
{
    /// <summary>
    /// Being serializable lets instances be serialized; the table mapping does not depend on it.
    /// </summary>
    [Serializable]
    [TableName("tblGenreCategory")]
    [PrimaryKey("intID")]
    [ExplicitColumns]
    public class GenreCategory
    {
        public const string Version = "1";

        /// <summary>
        /// Genre Category ID
        /// </summary>
        [Column("intID")]
        public int ID { get; set; }

        /// <summary>
        /// Genre Category Name
        /// </summary>
        [Column("strName")]
        public string Name { get; set; }
    }
}
