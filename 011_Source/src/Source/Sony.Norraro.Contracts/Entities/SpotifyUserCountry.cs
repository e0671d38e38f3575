/*
 * PetaPoco entity for tblSpotifyUserCountry that links a Spotify user name to a country code,
 * filled either through its setters or from a MySQL reader row. Its properties map to the intId,
 * strUserName and strCountryCode columns.
 */
using System;
using System.Text;
using MySql.Data.MySqlClient;
using PetaPoco;

namespace Sony.Norraro.Contracts.Entities
{
    [Serializable]
    [TableName("tblSpotifyUserCountry")]
    [PrimaryKey("intId", AutoIncrement = true)]
    public class SpotifyUserCountry 
    {
        public const string Version = "1";

        public SpotifyUserCountry() { }
            
        /// <summary>
        /// Reads by ordinal: columns 0 to 2 must be, in order, the ID, the user name and the
        /// country code.
        /// </summary>
        public SpotifyUserCountry(MySqlDataReader reader)
        {
            ID = reader.GetInt32(0);
            SpotifyUserName = reader.GetString(1);
            CountryCode = reader.GetString(2);
        }

        /// <summary>
        /// Record ID
        /// </summary>
        [Column("intId")]
        public int ID { get; set; }

        /// <summary>
        /// spotify user name
        /// </summary>
        [Column("strUserName")]
        public string SpotifyUserName { get; set; }

        /// <summary>
        /// Country code
        /// </summary>
        [Column("strCountryCode")]
        public string CountryCode { get; set; }
    }
}
