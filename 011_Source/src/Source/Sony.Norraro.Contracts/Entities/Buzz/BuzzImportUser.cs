/*
 * Holds one buzz import user, filled either through its setters or straight from a database reader
 * row.
 */
using System;
using System.Data.Common;
using System.Text;

namespace Sony.Norraro.Contracts.Entities.Buzz
{
    [Serializable]
    public class BuzzImportUser 
    {
        public const string Version = "1.0";

        /// <summary>
        /// Reads by ordinal, so the reader must sit on a row whose first four columns are, in
        /// order, the int ID, the string company name, the int application ID and the string user
        /// name.
        /// </summary>
        public BuzzImportUser(DbDataReader sqlReader)
        {
            ID = sqlReader.GetInt32(0);
            CompanyName = sqlReader.GetString(1);
            ApplicationID = sqlReader.GetInt32(2);
            SpotifyUserName = sqlReader.GetString(3);
        }
        
        public BuzzImportUser()
        {
        }

        public int ID { get; set; }

        public string CompanyName { get; set; }
        
        public int ApplicationID { get; set; }

        public string SpotifyUserName { get;set; }
    }
}
