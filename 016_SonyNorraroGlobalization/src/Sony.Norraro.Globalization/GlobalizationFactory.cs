/*
 * Reads and writes translation rows in the tblGlobalization MySQL table, where each row pairs a
 * string key and a culture name with a translated text. SetTranslation upserts one row for the
 * culture of an Application. GetTranslations loads the whole table and nests it as key, then
 * culture, then text. Each method opens its own connection from DatabaseHandler and disposes it
 * before returning.
 */
using System.Collections.Generic;
using System.Globalization;
using MySql.Data.MySqlClient;
using Sony.Norraro.Contracts.Entities;
using Sony.Norraro.Database;

namespace Sony.Norraro.Globalization
{
    public class GlobalizationFactory
    {
        internal void SetTranslation(string key, Application application, string value)
        {
            using (var sqlConnection = DatabaseHandler.GetOpenConnection())
            {
                // ON DUPLICATE KEY UPDATE turns a repeated write into an overwrite of strValue
                // when the insert collides with a unique or primary key on the table.
                var command = new MySqlCommand("INSERT INTO tblGlobalization (strKey, strCulture, strValue) VALUES (@strKey, @strCulture, @strValue) ON DUPLICATE KEY UPDATE strValue = @strValue", sqlConnection);
                command.Parameters.AddWithValue("@strKey", key);
                command.Parameters.AddWithValue("@strCulture", application.CultureInfo.Name);
                command.Parameters.AddWithValue("@strValue", value);

                command.ExecuteNonQuery();
            }
        }

        internal Dictionary<string, Dictionary<CultureInfo, string>> GetTranslations()
        {
            var response = new Dictionary<string, Dictionary<CultureInfo, string>>();

            using (var sqlConnection = DatabaseHandler.GetOpenConnection())
            {
                var command = new MySqlCommand("SELECT strKey, strCulture, strValue FROM tblGlobalization", sqlConnection);

                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        var key = reader.GetString(0);
                        var cultureString = reader.GetString(1);
                        var value = reader.GetString(2);

                        // GetCultureInfo throws CultureNotFoundException for a culture name it
                        // does not know, which aborts the whole load. A second row with the same
                        // key and culture makes the Add below throw, because the inner dictionary
                        // already holds that culture.
                        var culture = CultureInfo.GetCultureInfo(cultureString);
                        if (response.ContainsKey(key))
                        {
                            response[key].Add(culture, value);
                        }
                        else
                        {
                            var languages = new Dictionary<CultureInfo, string>();
                            languages.Add(culture, value);
                            response.Add(key, languages);
                        }
                    }
                }
            }

            return response;
        }
    }
}
