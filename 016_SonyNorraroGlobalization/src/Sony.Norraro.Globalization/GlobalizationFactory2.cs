/*
 * Data access for the split translation schema, where tblGlobalizationKeys holds named keys with
 * integer ids and tblGlobalizationValues holds one text per key id and culture. AddKey creates a
 * key and returns its generated id, and SetTranslation writes against that id, so a key must exist
 * before values are stored for it. GetTranslations joins both tables into flat GlobalizationValue
 * records, while GetKeys lists the keys alone. Every method opens and disposes its own connection.
 */
using System.Collections.Generic;
using System.Globalization;
using MySql.Data.MySqlClient;
using Sony.Norraro.Database;
using Sony.Norraro.Globalization;

namespace Globalization
{
    public class GlobalizationFactory2
    {
        internal void SetTranslation(int keyId, CultureInfo culture, string value)
        {
            using (var sqlConnection = DatabaseHandler.GetOpenConnection())
            {
                var command = sqlConnection.CreateCommand();

                // The upsert overwrites strValue when the insert collides with a unique or primary
                // key on the values table, so calling it again for the same key id and culture
                // replaces the text instead of adding a row.
                command.CommandText = "INSERT INTO tblGlobalizationValues (intGlobalizationKeyId, strCulture, strValue) VALUES (@intKey, @strCulture, @strValue) ON DUPLICATE KEY UPDATE strValue = @strValue";
                command.Parameters.AddWithValue("@intKey", keyId);
                command.Parameters.AddWithValue("@strCulture", culture.Name);
                command.Parameters.AddWithValue("@strValue", value);

                command.ExecuteNonQuery();
            }
        }

        internal List<GlobalizationValue> GetTranslations()
        {
            var response = new List<GlobalizationValue>();

            using (var sqlConnection = DatabaseHandler.GetOpenConnection())
            {
                var command = sqlConnection.CreateCommand();

                // The inner join drops value rows whose key id has no matching row in
                // tblGlobalizationKeys.
                command.CommandText =
                    "SELECT k.intId, k.strKey, v.strCulture, v.strValue FROM tblGlobalizationValues AS v INNER JOIN " +
                    "tblGlobalizationKeys AS k ON v.intGlobalizationKeyId = k.intId";

                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        var keyId = reader.GetInt32(0);
                        var key = reader.GetString(1);
                        var cultureString = reader.GetString(2);
                        // strValue may be NULL in the database; it is passed on as a null Value
                        // instead of being read with GetString.
                        string value = null;
                        if (!reader.IsDBNull(3))
                        {
                            value = reader.GetString(3);
                        }

                        var culture = CultureInfo.GetCultureInfo(cultureString);
                        // A new GlobalizationKey is built for each row, so two values of the same
                        // key carry equal but separate key objects.
                        var globalizationKey = new GlobalizationKey {Id = keyId, Key = key};
                        var globalizationValue = new GlobalizationValue
                        {
                            CultureInfo = culture, 
                            GlobalizationKey = globalizationKey, 
                            Value = value
                        };

                        response.Add(globalizationValue);

                    }
                }
            }

            return response;
        }

        internal List<GlobalizationKey> GetKeys()
        {
            var response = new List<GlobalizationKey>();

            using (var sqlConnection = DatabaseHandler.GetOpenConnection())
            {
                var command = sqlConnection.CreateCommand();

                command.CommandText = "SELECT intId, strKey FROM tblGlobalizationKeys";

                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        var keyId = reader.GetInt32(0);
                        var key = reader.GetString(1);

                        response.Add(new GlobalizationKey {Id = keyId, Key = key});
                    }
                }
            }

            return response;
        }

        internal GlobalizationKey AddKey(string key)
        {
            GlobalizationKey newKey;
            
            using (var sqlConnection = DatabaseHandler.GetOpenConnection())
            {
                var command = sqlConnection.CreateCommand();

                command.CommandText = "INSERT INTO tblGlobalizationKeys (strKey) VALUES (@strKey)";
                command.Parameters.AddWithValue("@strKey", key);
                command.ExecuteNonQuery();

                newKey = new GlobalizationKey {Id = (int) command.LastInsertedId, Key = key};
            }

            return newKey;
        }

        internal void DeleteKey(GlobalizationKey key)
        {
            using (var sqlConnection = DatabaseHandler.GetOpenConnection())
            {
                var command = sqlConnection.CreateCommand();

                command.CommandText = "DELETE FROM tblGlobalizationKeys WHERE intId=@intKeyId";
                // Only the Id of the passed key is used; its Key text plays no part in the delete.
                command.Parameters.AddWithValue("@intKeyId", key.Id);

                command.ExecuteNonQuery();
            }
        }
    }
}
