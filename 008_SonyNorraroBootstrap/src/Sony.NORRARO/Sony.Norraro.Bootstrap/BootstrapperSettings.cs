/*
 * Produces the bootstrap settings dictionary by combining application config values with key/value
 * rows read from the database, where the config values take precedence.
 */
using MySql.Data.MySqlClient;
using Sony.Norraro.Database;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;

namespace Sony.Norraro.Bootstrap
{
    public class BootstrapperSettings
    {
        public Dictionary<string, string> GetSettings()
        {
            var dbSettings = GetDatabaseSettings();

            var configOverrides = ConfigurationManager.AppSettings;
            // Each AppSettings key becomes a dictionary entry with its configured value.
            var settings = configOverrides.Cast<string>().ToDictionary(configOverrideKey => configOverrideKey, configOverrideKey => configOverrides[configOverrideKey]);

            // Merge in database settings where not already declared in Web.Config
            foreach (var dbSetting in dbSettings)
            {
                // For example, if both sources define Cache-Prefix, the AppSettings value is kept
                // and the database row is skipped.
                if (!settings.ContainsKey(dbSetting.Key))
                {
                    settings.Add(dbSetting.Key, dbSetting.Value);
                }
            }

            return settings;
        }

        /// <summary>
        /// Reads every row of tblBootstrap. A duplicate strKey makes Add throw ArgumentException.
        /// </summary>
        private Dictionary<string, string> GetDatabaseSettings()
        {
            var settings = new Dictionary<string, string>();

            // DatabaseHandler returns the connection already open, and it is disposed when the
            // using block ends.
            using (var connection = DatabaseHandler.GetOpenConnection())
            {
                var command = connection.CreateCommand();
                command.CommandText = "SELECT strKey, strValue FROM tblBootstrap";
                var reader = command.ExecuteReader();
                while (reader.Read())
                {
                    settings.Add(reader.GetString(0), reader.GetString(1));
                }
            }

            return settings;
        }
    }
}
