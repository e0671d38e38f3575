/*
 * Holds a Spotify account record (user name, password, active and full flags, owning application),
 * filled either through its setters or from a MySQL reader row.
 */
using System;
using System.Text;
using MySql.Data.MySqlClient;
using PetaPoco;

namespace Sony.Norraro.Contracts.Entities
{
    [Serializable]
    public class SpotifyAccount
    {
        public const string Version = "1.0";

        public SpotifyAccount() { }
            
        /// <summary>
        /// Reads by ordinal: columns 0 to 5 must be, in order, the ID, user name, password, active
        /// flag, full flag and application ID.
        /// </summary>
        public SpotifyAccount(MySqlDataReader reader)
        {
            ID = reader.GetInt32(0);
            UserName = reader.GetString(1);
            Password = reader.GetString(2);
            Active = reader.GetBoolean(3);
            Full = reader.GetBoolean(4);
            ApplicationID = reader.GetInt32(5);
        }

        public int ApplicationID { get; set; }
        
        public int ID { get; set; }

        public string UserName { get; set; }

        public string Password { get; set; }

        public bool Active { get; set; }

        public bool Full { get; set; }
    }
}
