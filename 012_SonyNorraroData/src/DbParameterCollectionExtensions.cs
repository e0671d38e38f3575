/*
 * Adds a named value to a parameter collection in one call by wrapping it in a MySqlParameter.
 */
using System.Data.Common;

namespace Sony.Norraro.Database
{
    public static class DbParameterCollectionExtensions
    {
        public static void AddWithValue(this DbParameterCollection parameterCollection, string parameterName, object value)
        {
            parameterCollection.Add(new MySql.Data.MySqlClient.MySqlParameter(parameterName, value));
        }
    }
}
