using PetaPoco;
using System;

namespace Sony.Norraro.Contracts.Entities.Genre
{
    [Serializable]
    [TableName("tblGenreGlobalization")]
    [PrimaryKey("intID")]
    [ExplicitColumns]
    public class GlobalizedGenre
    {
        /// <summary>
        /// GenreGlobalization id
        /// </summary>
        [Column("intID")]
        public int ID { get; set; }

        public Genre Genre { get; set; }

        /// <summary>
        /// Id of genre for the globalization
        /// </summary>
        [Column("intGenreID")]
        public int GenreID { get; set; }

        /// <summary>
        /// Language Code of globalization
        /// </summary>
        [Column("strLanguageCode")]
        public string LanguageCode { get; set; }

        /// <summary>
        /// Globalized name of the genre
        /// </summary>
        [Column("strName")]
        public string GlobalizedName { get; set; }
    }
}
