/*
 * Reads and writes per-application key/value settings in the MySQL settings table. A save is one
 * upsert on a writable connection. A read loads every key/value row for the application into a
 * dictionary over a read-only connection. Both methods read application.ID directly, so the
 * application must not be null.
 */
using MySql.Data.MySqlClient;
using Sony.Norraro.Contracts.Entities;
using Sony.Norraro.Database;
using System.Collections.Generic;
using System.Data.Common;

namespace Sony.Norraro.Core.Settings
{
    public class SettingsFactory
    {
        /// <summary>
        /// An upsert. If the insert hits an existing unique key, only strValue is overwritten, so
        /// saving the same key twice keeps one row with the newer value.
        /// </summary>
        public void SaveSetting(string key, string value, Application application)
        {
            using (var conn = DatabaseHandler.GetOpenConnection())
            {
                var cmd = new MySqlCommand("INSERT INTO tblSetting (intApplicationInstanceID, strKey, strValue) VALUES (@intApplicationID, @strKey, @strValue) ON DUPLICATE KEY UPDATE strValue = @strValue", conn);
                cmd.Parameters.AddWithValue("intApplicationID", application.ID);
                cmd.Parameters.AddWithValue("strKey", key);
                cmd.Parameters.AddWithValue("strValue", value);
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Returns an empty dictionary when the application has no rows. Dictionary.Add throws if
        /// the query returns the same strKey twice.
        /// </summary>
        public Dictionary<string, string> GetSettings(Application application)
        {
            var settings = new Dictionary<string, string>();
            using (var conn = DatabaseHandler.GetOpenReadOnlyConnection())
            {
                var cmd = new MySqlCommand("SELECT strKey, strValue FROM tblSetting WHERE intApplicationInstanceID=@intApplicationInstanceID", conn);
                cmd.Parameters.AddWithValue("@intApplicationInstanceID", application.ID);
                var reader = cmd.ExecuteReader();
                while (reader.Read())
                {
                    settings.Add(reader.GetString(0), reader.GetString(1));
                }
                reader.Close();
            }
            return settings;
        }
    }
}
