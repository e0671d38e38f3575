/*
 * Wraps a PetaPoco Database in shared writable and read-only instances, bound to the connection
 * strings named db and dbReadOnly, and adds MySQL bulk paths. Describe reflects a POCO into its
 * table info, mapper, ordered column list and key. BuildInserts turns that layout into batched
 * multi-row INSERT statements, optionally with ON DUPLICATE KEY UPDATE; Upsert, BulkInsertAsync
 * and the extension methods execute those statements. ImportBulkFileLoaderAsync instead writes the
 * rows to a temporary tab-separated file, in the escape format that CreateBulkLoader declares,
 * loads it with MySqlBulkLoader and then deletes the file.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using MySql.Data.MySqlClient;

namespace PetaPoco.Business
{
    public class PetaPocoRepository
    {
        /// <summary>
        /// Lazy builds one shared repository per connection string on first use, and its default
        /// mode is thread-safe.
        /// </summary>
        private static readonly Lazy<PetaPocoRepository> _instance = new Lazy<PetaPocoRepository>(() => new PetaPocoRepository("db"));
        private static readonly Lazy<PetaPocoRepository> _readOnlyInstance = new Lazy<PetaPocoRepository>(() => new PetaPocoRepository("dbReadOnly"));
        /// <summary>
        /// Matches SQL that begins with WHERE or DELETE, ignoring case and leading whitespace;
        /// Delete&lt;T&gt; uses it to tell a SQL fragment from a primary key passed as a string.
        /// </summary>
        private static readonly Regex _sqlStart = new Regex(@"^\s*(WHERE|DELETE)\b", RegexOptions.IgnoreCase);

        public PetaPocoRepository(string connectionStringName)
        {
            Db = new Database(connectionStringName);
        }

        public static PetaPocoRepository Instance => _instance.Value;

        public static PetaPocoRepository ReadOnlyInstance => _readOnlyInstance.Value;

        public Database Db { get; }

        public List<T> Fetch<T>() => Db.Fetch<T>();

        public List<T> Fetch<T>(string sql, params object[] args) => Db.Fetch<T>(sql, args);

        public List<T> Fetch<T>(Sql sql) => Db.Fetch<T>(sql);

        public T SingleOrDefault<T>(object primaryKey) => Db.SingleOrDefault<T>(primaryKey);

        public T Single<T>(object primaryKey) => Db.Single<T>(primaryKey);

        public T SingleOrDefaultWithSql<T>(string sql, params object[] args) => Db.SingleOrDefault<T>(sql, args);

        public T FirstOrDefaultWithSql<T>(string sql, params object[] args) => Db.FirstOrDefault<T>(sql, args);

        /// <summary>
        /// ToNumber turns whatever key object Db.Insert returns into a number, and a non-numeric
        /// result becomes 0; InsertLong keeps the full 64-bit value.
        /// </summary>
        public int Insert(object poco) => (int)ToNumber(Db.Insert(poco));

        public long InsertLong(object poco) => ToNumber(Db.Insert(poco));

        public int Update(object poco) => Db.Update(poco);

        public int Update(object poco, IEnumerable<string> columns) => Db.Update(poco, columns);

        public int UpdateLong(object poco) => Db.Update(poco);

        /// <summary>
        /// Inserts or updates a POCO and returns the same instance. On auto-increment tables the
        /// key value decides: null, an empty string or the type's default value means insert, and
        /// anything else means update. Other tables get a single-row INSERT with ON DUPLICATE KEY
        /// UPDATE, so MySQL settles the conflict.
        /// </summary>
        public T Upsert<T>(T poco)
        {
            var layout = DatabaseExtensions.Describe(poco.GetType());
            if (layout.Key != null && layout.Table.AutoIncrement)
            {
                var key = layout.Key.GetValue(poco, null);
                // For a long key, Activator.CreateInstance yields 0, so Id 0 inserts and Id 42
                // updates.
                if (key == null || key as string == "" || (key.GetType().IsValueType && key.Equals(Activator.CreateInstance(key.GetType()))))
                {
                    Db.Insert(poco);
                }
                else
                {
                    Db.Update(poco);
                }

                return poco;
            }

            // With a batch size of 1 and one object, BuildInserts yields exactly one statement.
            foreach (var statement in DatabaseExtensions.BuildInserts(poco.GetType(), new object[] { poco }, 1, true))
            {
                Db.Execute(statement.Key, statement.Value);
            }

            return poco;
        }

        public int Delete(object poco) => Db.Delete(poco);

        public int Delete<T>(object pocoOrPrimaryKey) => Db.Delete<T>(pocoOrPrimaryKey);

        public int Delete<T>(string sql, params object[] args)
        {
            if ((args == null || args.Length == 0) && !_sqlStart.IsMatch(sql))
            {
                return Db.Delete<T>((object)sql);
            }

            return Db.Delete<T>(sql, args);
        }

        public int Delete<T>(Sql sql) => Db.Delete<T>(sql);

        public int Execute(Sql sql) => Db.Execute(sql);

        /// <summary>
        /// Enumerates the items lazily through BuildInserts and awaits each batch statement in turn
        /// on the writable Db. Unless runAsInsertAlways is true, the statements update the non-key
        /// columns of existing keys. No transaction is opened here, so batches that ran before a
        /// failure stay applied.
        /// </summary>
        public async Task BulkInsertAsync<T>(IEnumerable<T> items, int batchSize = 1000, bool runAsInsertAlways = false)
        {
            foreach (var statement in DatabaseExtensions.BuildInserts(typeof(T), items.Cast<object>(), batchSize, !runAsInsertAlways))
            {
                await Db.ExecuteAsync(statement.Key, statement.Value).ConfigureAwait(false);
            }
        }

        public void ImportBulkFileLoader<T>(IEnumerable<T> items, MySqlBulkLoaderConflictOption conflictOption = MySqlBulkLoaderConflictOption.Ignore)
        {
            ImportBulkFileLoaderAsync(items, conflictOption).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Loads rows through MySqlBulkLoader with a local file instead of INSERT statements;
        /// conflictOption (Ignore by default) governs rows with duplicate keys. An empty items
        /// sequence loads nothing and opens no connection.
        /// </summary>
        public async Task ImportBulkFileLoaderAsync<T>(IEnumerable<T> items, MySqlBulkLoaderConflictOption conflictOption = MySqlBulkLoaderConflictOption.Ignore)
        {
            // The same Describe column order drives both the file fields and the loader's column
            // list, which keeps each field aligned with its column.
            var columns = DatabaseExtensions.Describe(typeof(T)).Columns;
            var file = WriteBulkFile(items, columns);
            if (file == null)
            {
                return;
            }

            try
            {
                using (var connection = new MySqlConnection(BulkConnectionString()))
                {
                    await connection.OpenAsync().ConfigureAwait(false);
                    await CreateBulkLoader(typeof(T), connection, file, conflictOption).LoadAsync().ConfigureAwait(false);
                }
            }
            finally
            {
                // Removes the temporary file whether opening or loading succeeded or threw.
                File.Delete(file);
            }
        }

        private static long ToNumber(object id)
        {
            long number;
            // Parses the invariant text of the insert result: a long 17, a decimal 17 and the
            // string "17" all give 17, while null or "abc" give 0.
            return long.TryParse(Convert.ToString(id, CultureInfo.InvariantCulture), NumberStyles.Integer, CultureInfo.InvariantCulture, out number) ? number : 0;
        }

        /// <summary>
        /// Copies the configured connection string with AllowLoadLocalInfile turned on, which the
        /// client needs before it will send a local file.
        /// </summary>
        private string BulkConnectionString() => new MySqlConnectionStringBuilder(Db.ConnectionString) { AllowLoadLocalInfile = true }.ConnectionString;

        /// <summary>
        /// The terminators, escape character and utf8mb4 character set must match what
        /// WriteBulkFile and FormatBulkValue produce; the quoted column list maps the tab-separated
        /// fields in order.
        /// </summary>
        private static MySqlBulkLoader CreateBulkLoader(Type type, MySqlConnection connection, string file, MySqlBulkLoaderConflictOption conflictOption)
        {
            var layout = DatabaseExtensions.Describe(type);
            var loader = new MySqlBulkLoader(connection)
            {
                TableName = DatabaseExtensions.Quote(layout.Table.TableName),
                FileName = file,
                Local = true,
                FieldTerminator = "\t",
                LineTerminator = "\n",
                EscapeCharacter = '\\',
                CharacterSet = "utf8mb4",
                ConflictOption = conflictOption
            };
            loader.Columns.AddRange(layout.Columns.Select(c => DatabaseExtensions.Quote(c.Column)));
            return loader;
        }

        /// <summary>
        /// Writes one line per item, with fields joined by tabs in column order, as UTF-8 without a
        /// byte-order mark so no BOM precedes the first field. It returns the temp path, or deletes
        /// the file and returns null when there were no items.
        /// </summary>
        private static string WriteBulkFile<T>(IEnumerable<T> items, List<(PropertyInfo Property, string Column)> columns)
        {
            var mapper = Mappers.GetMapper(typeof(T));
            var path = Path.GetTempFileName();
            var rows = 0;
            using (var writer = new StreamWriter(path, false, new UTF8Encoding(false)))
            {
                foreach (var item in items)
                {
                    writer.Write(string.Join("\t", columns.Select(c => FormatBulkValue(DatabaseExtensions.ToDb(mapper, c.Property, item)))));
                    writer.Write('\n');
                    rows++;
                }
            }

            if (rows > 0)
            {
                return path;
            }

            File.Delete(path);
            return null;
        }

        /// <summary>
        /// Renders one value in the text form the loader settings expect: \N for NULL, 1 or 0 for
        /// booleans, DateTime as yyyy-MM-dd HH:mm:ss with fractional seconds dropped, double and
        /// float in round-trip R form, and everything else in invariant culture.
        /// </summary>
        private static string FormatBulkValue(object value)
        {
            if (value == null || value is DBNull)
            {
                return "\\N";
            }

            if (value is bool)
            {
                return (bool)value ? "1" : "0";
            }

            if (value is DateTime)
            {
                return ((DateTime)value).ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            }

            if (value is double || value is float)
            {
                return ((IFormattable)value).ToString("R", CultureInfo.InvariantCulture);
            }

            var text = value is IFormattable ? ((IFormattable)value).ToString(null, CultureInfo.InvariantCulture) : value.ToString();
            // The backslash is escaped first so the backslashes added for tab, newline, carriage
            // return and NUL are not doubled again; a tab inside a title becomes the two
            // characters \t, which the loader reads back as a tab.
            return text.Replace("\\", "\\\\").Replace("\t", "\\t").Replace("\n", "\\n").Replace("\r", "\\r").Replace("\0", "\\0");
        }
    }

    public static class DatabaseExtensions
    {
        /// <summary>
        /// Bulk inserts on a raw Database without ON DUPLICATE KEY UPDATE, so a duplicate key makes
        /// its statement fail; the methods return the summed affected-row counts.
        /// </summary>
        public static int BulkInsert<T>(this Database db, IEnumerable<T> items, int batchSize = 1000)
        {
            return BuildInserts(typeof(T), items.Cast<object>(), batchSize, false).Sum(s => db.Execute(s.Key, s.Value));
        }

        public static async Task<int> BulkInsertAsync<T>(this Database db, IEnumerable<T> items, int batchSize = 1000)
        {
            var count = 0;
            foreach (var statement in BuildInserts(typeof(T), items.Cast<object>(), batchSize, false))
            {
                count += await db.ExecuteAsync(statement.Key, statement.Value).ConfigureAwait(false);
            }

            return count;
        }

        internal static IEnumerable<KeyValuePair<string, object[]>> BuildInserts(Type type, IEnumerable<object> items, int batchSize, bool updateOnDuplicate)
        {
            var layout = Describe(type);
            var columns = layout.Columns;
            // Backtick quoting lets any column name, keywords included, be read as an identifier.
            var head = "INSERT INTO " + Quote(layout.Table.TableName) + " (" + string.Join(",", columns.Select(c => Quote(c.Column))) + ") VALUES ";
            // On a duplicate key, every column except the found key property takes the incoming
            // row's value.
            var updates = columns.Where(c => c.Property != layout.Key).Select(c => Quote(c.Column) + "=VALUES(" + Quote(c.Column) + ")").ToList();
            // When the key is the only column, the first column is assigned to itself so the
            // clause still has a valid body and duplicates are effectively ignored.
            var tail = updateOnDuplicate && columns.Count > 0
                ? " ON DUPLICATE KEY UPDATE " + (updates.Count > 0 ? string.Join(",", updates) : Quote(columns[0].Column) + "=" + Quote(columns[0].Column))
                : "";
            // Caps the placeholders per statement near 60000. A 6-column type with batchSize 1000
            // gets min(1000, 10000) = 1000 rows, a 100-column type gets 600, and a batchSize of 0
            // or less still gets 1.
            var rowsPerStatement = Math.Max(1, Math.Min(batchSize, 60000 / Math.Max(1, columns.Count)));
            var rows = new List<string>();
            var args = new List<object>();
            foreach (var item in items)
            {
                // string.Join enumerates the Select at once, so args grow in placeholder order;
                // the second row of a 3-column type becomes (@3,@4,@5).
                rows.Add("(" + string.Join(",", columns.Select(c =>
                {
                    args.Add(ToDb(layout.Mapper, c.Property, item));
                    return "@" + (args.Count - 1);
                })) + ")");
                // ToArray copies the arguments before the buffers are cleared, and the next
                // statement's placeholders restart at @0.
                if (rows.Count == rowsPerStatement)
                {
                    yield return new KeyValuePair<string, object[]>(head + string.Join(",", rows) + tail, args.ToArray());
                    rows.Clear();
                    args.Clear();
                }
            }

            // Emits the partial last batch; with no items nothing is yielded and callers run no
            // statement.
            if (rows.Count > 0)
            {
                yield return new KeyValuePair<string, object[]>(head + string.Join(",", rows) + tail, args.ToArray());
            }
        }

        /// <summary>
        /// Collects the PetaPoco table info and mapper, the public non-indexer properties that the
        /// mapper maps as non-result columns, and the key property. On auto-increment tables the
        /// key column is left out of Columns so the database generates it.
        /// </summary>
        internal static (TableInfo Table, IMapper Mapper, List<(PropertyInfo Property, string Column)> Columns, PropertyInfo Key) Describe(Type type)
        {
            var mapper = Mappers.GetMapper(type);
            var table = mapper.GetTableInfo(type);
            var all = type.GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Where(p => p.GetIndexParameters().Length == 0)
                .Select(p => (Property: p, Info: mapper.GetColumnInfo(p)))
                .Where(c => c.Info != null && !c.Info.ResultColumn)
                .ToList();
            // Looks up the key by mapped column name first, then by property name, ignoring case
            // both times; a composite key string such as "VideoId,Date" matches neither, so Key is
            // null for those types.
            var key = all.Where(c => string.Equals(c.Info.ColumnName, table.PrimaryKey, StringComparison.OrdinalIgnoreCase)).Select(c => c.Property).FirstOrDefault()
                ?? all.Where(c => string.Equals(c.Property.Name, table.PrimaryKey, StringComparison.OrdinalIgnoreCase)).Select(c => c.Property).FirstOrDefault();
            var columns = all.Where(c => !(table.AutoIncrement && c.Property == key)).Select(c => (c.Property, c.Info.ColumnName)).ToList();
            return (table, mapper, columns, key);
        }

        /// <summary>
        /// Reads the property and applies the mapper's to-database converter, which is skipped for
        /// null values; an enum then becomes its underlying integer, so member 2 of an int-based
        /// enum is written as the int 2.
        /// </summary>
        internal static object ToDb(IMapper mapper, PropertyInfo property, object poco)
        {
            var value = property.GetValue(poco, null);
            var converter = value == null ? null : mapper.GetToDbConverter(property);
            if (converter != null)
            {
                value = converter(value);
            }

            return value is Enum ? Convert.ChangeType(value, Enum.GetUnderlyingType(value.GetType()), CultureInfo.InvariantCulture) : value;
        }

        /// <summary>
        /// Doubles any backtick inside the name, so a`b becomes `a``b`.
        /// </summary>
        internal static string Quote(string name) => "`" + name.Replace("`", "``") + "`";
    }
}
