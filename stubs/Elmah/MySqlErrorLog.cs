// Stands in for Elmah.MySqlErrorLog of elmah.mysql: writes each error as a row of the elmah_error table.
using System;
using System.Collections;
using System.Configuration;
using MySql.Data.MySqlClient;

namespace Elmah
{
    public class MySqlErrorLog : ErrorLog
    {
        /// <summary>
        /// Rows go in through a plain INSERT into elmah_error. ELMAH's MySQL log calls its
        /// elmah_LogError stored procedure instead, so this stub does not need that procedure to
        /// exist.
        /// </summary>
        private const string InsertSql =
            "INSERT INTO `elmah_error` (`ErrorId`, `Application`, `Host`, `Type`, `Source`, `Message`, `User`, `StatusCode`, `TimeUtc`, `AllXml`) " +
            "VALUES (@ErrorId, @Application, @Host, @Type, @Source, @Message, @User, @StatusCode, @TimeUtc, @AllXml)";

        private readonly string _connectionString;

        public MySqlErrorLog(IDictionary config)
        {
            if (config == null)
            {
                throw new ArgumentNullException(nameof(config));
            }

            var name = config["connectionStringName"] as string;
            _connectionString = string.IsNullOrEmpty(name)
                ? config["connectionString"] as string
                : ConfigurationManager.ConnectionStrings[name]?.ConnectionString;
            if (string.IsNullOrEmpty(_connectionString))
            {
                throw new ApplicationException("Connection string is missing for the MySQL error log (" + (name ?? "connectionString") + ").");
            }

            ApplicationName = config["applicationName"] as string ?? string.Empty;
        }

        public override string Log(Error error)
        {
            if (error == null)
            {
                throw new ArgumentNullException(nameof(error));
            }

            var id = Guid.NewGuid();
            using (var connection = new MySqlConnection(_connectionString))
            using (var command = new MySqlCommand(InsertSql, connection))
            {
                command.Parameters.AddWithValue("@ErrorId", id.ToString());
                command.Parameters.AddWithValue("@Application", Cut(ApplicationName, 60));
                command.Parameters.AddWithValue("@Host", Cut(error.HostName, 50));
                command.Parameters.AddWithValue("@Type", Cut(error.Type, 100));
                command.Parameters.AddWithValue("@Source", Cut(error.Source, 60));
                command.Parameters.AddWithValue("@Message", Cut(error.Message, 500));
                command.Parameters.AddWithValue("@User", Cut(error.User, 50));
                command.Parameters.AddWithValue("@StatusCode", error.StatusCode);
                command.Parameters.AddWithValue("@TimeUtc", error.Time.ToUniversalTime());
                command.Parameters.AddWithValue("@AllXml", error.ToXml(ApplicationName));
                connection.Open();
                command.ExecuteNonQuery();
            }

            return id.ToString();
        }

        private static string Cut(string value, int length)
        {
            value = value ?? string.Empty;
            return value.Length <= length ? value : value.Substring(0, length);
        }
    }
}
