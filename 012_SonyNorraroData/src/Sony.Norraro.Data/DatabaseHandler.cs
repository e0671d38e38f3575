/*
 * Hands out opened MySQL connections that use either the read-write or the read-only connection
 * string from the application configuration. Each string is read lazily on first use and then
 * cached in a static field. Each getter opens a new connection, which the caller owns and must
 * close.
 */
using MySql.Data.MySqlClient;
using System;
using System.Threading.Tasks;
using Polly;

namespace Sony.Norraro.Database
{
    public static class DatabaseHandler
    {
        private static string _connectionString;
        private static string _connectionStringReadOnly;

        private static string GetConnectionString()
        {

            // A null or empty cache re-reads configuration; a missing "db" entry yields null
            // settings, so reading ConnectionString throws NullReferenceException.
            if (string.IsNullOrEmpty(_connectionString))
            {
                _connectionString = System.Configuration.ConfigurationManager.ConnectionStrings["db"].ConnectionString;
            }

            return _connectionString;
        }


        private static string GetConnectionStringReadOnly()
        {

            if (string.IsNullOrEmpty(_connectionStringReadOnly))
            {
                // Same lazy caching as the read-write string, but keyed by "dbReadOnly".
                _connectionStringReadOnly = System.Configuration.ConfigurationManager.ConnectionStrings["dbReadOnly"].ConnectionString;
            }

            return _connectionStringReadOnly;
        }


        public static MySqlConnection GetOpenConnection()
        {

            var connection = new MySqlConnection(GetConnectionString());
            // Opens the connection before returning it, so callers get one that is ready to use,
            // and any open error surfaces here as an exception.
            connection.Open();

            return connection;
        }

        public static async Task<MySqlConnection> GetOpenConnectionAsync()
        {


            var connection = new MySqlConnection(GetConnectionString());
            await connection.OpenAsync();

            return connection;
        }


        public static MySqlConnection GetOpenReadOnlyConnection()
        {

            var connection = new MySqlConnection(GetConnectionStringReadOnly());
            connection.Open();

            return connection;
        }

        public static async Task<MySqlConnection> GetOpenReadOnlyConnectionAsync()
        {


            var connection = new MySqlConnection(GetConnectionStringReadOnly());
            await connection.OpenAsync();

            return connection;
        }

    }
}
