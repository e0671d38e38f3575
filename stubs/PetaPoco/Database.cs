// Stand-in for PetaPoco: the Database class, running real SQL over MySql.Data.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using MySql.Data.MySqlClient;
using MySql.Data.Types;

namespace PetaPoco
{
    /// <summary>
    /// Always talks to MySQL through MySql.Data, whereas PetaPoco picks its provider from
    /// configuration.
    /// </summary>
    public class Database
    {
        private static readonly Regex _selectStart = new Regex(@"^\s*(SELECT|WITH|CALL|SHOW|EXPLAIN)\b", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        private static readonly Regex _fromStart = new Regex(@"^\s*FROM\b", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        private static readonly Regex _deleteStart = new Regex(@"^\s*DELETE\b", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        private readonly string _connectionStringOrName;

        public Database(string connectionStringOrName)
        {
            _connectionStringOrName = connectionStringOrName;
        }

        /// <summary>
        /// The name is looked up on every use, not at construction as in PetaPoco. An unknown name
        /// that contains '=' is taken as a raw connection string instead of being rejected.
        /// </summary>
        public string ConnectionString
        {
            get
            {
                var setting = ConfigurationManager.ConnectionStrings[_connectionStringOrName];
                if (setting != null)
                {
                    return setting.ConnectionString;
                }

                if (_connectionStringOrName.Contains("="))
                {
                    return _connectionStringOrName;
                }

                throw new InvalidOperationException("No connection string named '" + _connectionStringOrName + "' was found.");
            }
        }

        public List<T> Fetch<T>() => Query<T>("", new object[0]).ToList();

        public List<T> Fetch<T>(string sql, params object[] args) => Query<T>(sql, args).ToList();

        public List<T> Fetch<T>(Sql sql) => Query<T>(sql.SQL, sql.Arguments).ToList();

        public T SingleOrDefault<T>(object primaryKey) => Query<T>(KeyWhere(typeof(T)), new[] { primaryKey }).SingleOrDefault();

        public T Single<T>(object primaryKey) => Query<T>(KeyWhere(typeof(T)), new[] { primaryKey }).Single();

        public T SingleOrDefault<T>(string sql, params object[] args) => Query<T>(sql, args).SingleOrDefault();

        public T FirstOrDefault<T>(string sql, params object[] args) => Query<T>(sql, args).FirstOrDefault();

        public object Insert(object poco)
        {
            var data = PocoData.ForType(poco.GetType());
            var autoIncrement = data.Table.AutoIncrement && data.Key != null;
            var columns = data.Columns.Where(c => !c.Info.ResultColumn && !(autoIncrement && c == data.Key)).ToList();
            var sql = "INSERT INTO " + Quote(data.Table.TableName) + " (" + string.Join(",", columns.Select(c => Quote(c.Info.ColumnName)))
                + ") VALUES (" + string.Join(",", columns.Select((c, i) => "@p" + i)) + ")";
            using (var connection = OpenConnection())
            using (var command = CreateCommand(connection, sql, columns.Select(c => data.GetDbValue(c, poco)).ToList()))
            {
                command.ExecuteNonQuery();
                if (!data.Table.AutoIncrement)
                {
                    return data.Key == null ? null : data.Key.Property.GetValue(poco, null);
                }

                if (data.Key == null)
                {
                    return command.LastInsertedId;
                }

                var id = FromDb(command.LastInsertedId, data.Key.Property.PropertyType, false);
                data.Key.Property.SetValue(poco, id, null);
                return id;
            }
        }

        public int Update(object poco) => Update(poco, null);

        public int Update(object poco, IEnumerable<string> columns)
        {
            var data = PocoData.ForType(poco.GetType());
            var names = columns == null ? null : new HashSet<string>(columns, StringComparer.OrdinalIgnoreCase);
            var key = data.GetKeyValue(poco);
            var targets = data.Columns
                .Where(c => c != data.Key && !c.Info.ResultColumn && (names == null || names.Contains(c.Info.ColumnName) || names.Contains(c.Property.Name)))
                .ToList();
            if (targets.Count == 0)
            {
                return 0;
            }

            var values = targets.Select(c => data.GetDbValue(c, poco)).ToList();
            values.Add(key);
            var sql = "UPDATE " + Quote(data.Table.TableName) + " SET " + string.Join(", ", targets.Select((c, i) => Quote(c.Info.ColumnName) + "=@p" + i))
                + " WHERE " + Quote(data.Key.Info.ColumnName) + "=@p" + targets.Count;
            return ExecuteFinal(sql, values);
        }

        public int Delete(object poco)
        {
            var data = PocoData.ForType(poco.GetType());
            return DeleteByKey(data, data.GetKeyValue(poco));
        }

        public int Delete<T>(object pocoOrPrimaryKey)
        {
            if (pocoOrPrimaryKey is T)
            {
                return Delete(pocoOrPrimaryKey);
            }

            return DeleteByKey(PocoData.ForType(typeof(T)), pocoOrPrimaryKey);
        }

        public int Delete<T>(string sql, params object[] args)
        {
            // Text that already starts with DELETE runs as given, whereas PetaPoco always prepends
            // DELETE FROM and the table name.
            if (!_deleteStart.IsMatch(sql))
            {
                sql = "DELETE FROM " + Quote(PocoData.ForType(typeof(T)).Table.TableName) + " " + sql;
            }

            return Execute(sql, args);
        }

        public int Delete<T>(Sql sql) => Delete<T>(sql.SQL, sql.Arguments);

        public int Execute(string sql, params object[] args)
        {
            var values = new List<object>();
            return ExecuteFinal(ParameterRewriter.Rewrite(sql, args, values, "p", false), values);
        }

        public int Execute(Sql sql) => Execute(sql.SQL, sql.Arguments);

        public async Task<int> ExecuteAsync(string sql, params object[] args)
        {
            var values = new List<object>();
            using (var connection = new MySqlConnection(ConnectionString))
            {
                await connection.OpenAsync().ConfigureAwait(false);
                using (var command = CreateCommand(connection, ParameterRewriter.Rewrite(sql, args, values, "p", false), values))
                {
                    return await command.ExecuteNonQueryAsync().ConfigureAwait(false);
                }
            }
        }

        public T ExecuteScalar<T>(string sql, params object[] args)
        {
            var values = new List<object>();
            using (var connection = OpenConnection())
            using (var command = CreateCommand(connection, ParameterRewriter.Rewrite(sql, args, values, "p", false), values))
            {
                return ToScalar<T>(command.ExecuteScalar());
            }
        }

        private IEnumerable<T> Query<T>(string sql, object[] args)
        {
            var scalar = ParameterRewriter.IsScalar(typeof(T)) || typeof(T).IsValueType;
            var data = scalar ? null : PocoData.ForType(typeof(T));
            if (!scalar && !_selectStart.IsMatch(sql))
            {
                var columns = data.Columns.Where(c => !c.Info.ResultColumn).ToList();
                if (_fromStart.IsMatch(sql))
                {
                    sql = "SELECT " + string.Join(", ", columns.Select(c => Quote(c.Info.ColumnName))) + " " + sql;
                }
                else
                {
                    var table = Quote(data.Table.TableName);
                    sql = "SELECT " + string.Join(", ", columns.Select(c => table + "." + Quote(c.Info.ColumnName))) + " FROM " + table + " " + sql;
                }
            }

            var values = new List<object>();
            using (var connection = OpenConnection())
            using (var command = CreateCommand(connection, ParameterRewriter.Rewrite(sql, args, values, "p", false), values))
            using (var reader = command.ExecuteReader())
            {
                if (scalar)
                {
                    while (reader.Read())
                    {
                        yield return ToScalar<T>(reader.GetValue(0));
                    }

                    yield break;
                }

                var setters = new List<Tuple<int, PocoColumn, Func<object, object>>>();
                for (var i = 0; i < reader.FieldCount; i++)
                {
                    var column = data.FindColumn(reader.GetName(i));
                    if (column != null && column.Property.CanWrite)
                    {
                        setters.Add(Tuple.Create(i, column, data.Mapper.GetFromDbConverter(column.Property, reader.GetFieldType(i))));
                    }
                }

                while (reader.Read())
                {
                    var poco = (T)Activator.CreateInstance(typeof(T), true);
                    foreach (var setter in setters)
                    {
                        var value = reader.GetValue(setter.Item1);
                        if (value is DBNull)
                        {
                            continue;
                        }

                        var property = setter.Item2.Property;
                        value = setter.Item3 != null ? setter.Item3(value) : FromDb(value, property.PropertyType, setter.Item2.Info.ForceToUtc);
                        property.SetValue(poco, value, null);
                    }

                    yield return poco;
                }
            }
        }

        private static T ToScalar<T>(object value)
        {
            var converted = FromDb(value, typeof(T), false);
            return converted == null ? default(T) : (T)converted;
        }

        private static object FromDb(object value, Type target, bool forceToUtc)
        {
            if (value == null || value is DBNull)
            {
                return null;
            }

            var type = Nullable.GetUnderlyingType(target) ?? target;
            if (value is MySqlDateTime)
            {
                var mysqlDate = (MySqlDateTime)value;
                if (!mysqlDate.IsValidDateTime)
                {
                    return null;
                }

                value = mysqlDate.GetDateTime();
            }

            if (type == typeof(DateTime) && !(value is DateTime))
            {
                value = Convert.ToDateTime(value, CultureInfo.InvariantCulture);
            }

            if (value is DateTime && type == typeof(DateTime))
            {
                return forceToUtc ? DateTime.SpecifyKind((DateTime)value, DateTimeKind.Utc) : value;
            }

            if (type.IsInstanceOfType(value))
            {
                return value;
            }

            if (value is byte[] && type == typeof(string))
            {
                return Encoding.UTF8.GetString((byte[])value);
            }

            if (type.IsEnum)
            {
                return value is string
                    ? Enum.Parse(type, (string)value, true)
                    : Enum.ToObject(type, Convert.ChangeType(value, Enum.GetUnderlyingType(type), CultureInfo.InvariantCulture));
            }

            if (type == typeof(Guid))
            {
                return value is byte[] ? new Guid((byte[])value) : new Guid(value.ToString());
            }

            if (type == typeof(string))
            {
                return Convert.ToString(value, CultureInfo.InvariantCulture);
            }

            var fromDateTime = value is DateTime ? type.GetMethod("FromDateTime", new[] { typeof(DateTime) }) : null;
            if (fromDateTime != null && fromDateTime.IsStatic && fromDateTime.ReturnType == type)
            {
                return fromDateTime.Invoke(null, new[] { value });
            }

            return Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
        }

        private static object ToDbParameter(object value)
        {
            if (value == null)
            {
                return DBNull.Value;
            }

            if (value is Enum)
            {
                return Convert.ChangeType(value, Enum.GetUnderlyingType(value.GetType()), CultureInfo.InvariantCulture);
            }

            return value;
        }

        private static string Quote(string name) => "`" + name.Replace("`", "``") + "`";

        private static string KeyWhere(Type type)
        {
            var data = PocoData.ForType(type);
            var key = data.Key != null ? data.Key.Info.ColumnName : data.Table.PrimaryKey;
            return "WHERE " + Quote(key) + "=@0";
        }

        private int DeleteByKey(PocoData data, object key)
        {
            var column = data.Key != null ? data.Key.Info.ColumnName : data.Table.PrimaryKey;
            var sql = "DELETE FROM " + Quote(data.Table.TableName) + " WHERE " + Quote(column) + "=@p0";
            return ExecuteFinal(sql, new List<object> { key });
        }

        private int ExecuteFinal(string sql, List<object> values)
        {
            using (var connection = OpenConnection())
            using (var command = CreateCommand(connection, sql, values))
            {
                return command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Each operation opens its own connection and closes it when disposed, whereas PetaPoco
        /// reuses a shared connection while one is open, for example inside a transaction.
        /// </summary>
        private MySqlConnection OpenConnection()
        {
            var connection = new MySqlConnection(ConnectionString);
            connection.Open();
            return connection;
        }

        private MySqlCommand CreateCommand(MySqlConnection connection, string sql, List<object> values)
        {
            var command = new MySqlCommand(sql, connection);
            for (var i = 0; i < values.Count; i++)
            {
                command.Parameters.AddWithValue("@p" + i, ToDbParameter(values[i]));
            }

            return command;
        }
    }
}
