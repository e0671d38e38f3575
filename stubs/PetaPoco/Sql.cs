// Stand-in for PetaPoco: the Sql builder and parameter handling.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;

namespace PetaPoco
{
    public class Sql
    {
        private readonly List<KeyValuePair<string, object[]>> _parts = new List<KeyValuePair<string, object[]>>();
        private string _sql;
        private object[] _arguments;

        public Sql()
        {
        }

        public Sql(string sql, params object[] args)
        {
            _parts.Add(new KeyValuePair<string, object[]>(sql, args ?? new object[0]));
        }

        public static Sql Builder => new Sql();

        public string SQL
        {
            get
            {
                Build();
                return _sql;
            }
        }

        public object[] Arguments
        {
            get
            {
                Build();
                return _arguments;
            }
        }

        public Sql Append(Sql sql)
        {
            // The given Sql's parts are copied as they stand at this call, so fragments appended
            // to it later never reach this builder; PetaPoco's own Append keeps a link to the
            // appended Sql object instead.
            _parts.AddRange(sql._parts.ToList());
            _sql = null;
            return this;
        }

        public Sql Append(string sql, params object[] args) => Append(new Sql(sql, args));

        public Sql Select(params object[] columns) => Append("SELECT " + string.Join(", ", columns));

        public Sql From(params object[] tables) => Append("FROM " + string.Join(", ", tables));

        public Sql Where(string sql, params object[] args) => Append("WHERE (" + sql + ")", args);

        public SqlJoinClause InnerJoin(string table) => new SqlJoinClause(Append("INNER JOIN " + table));

        private void Build()
        {
            if (_sql != null)
            {
                return;
            }

            var text = new StringBuilder();
            var arguments = new List<object>();
            var previousWhere = false;
            foreach (var part in _parts)
            {
                var fragment = ParameterRewriter.Rewrite(part.Key, part.Value, arguments, "", true);
                var isWhere = fragment.TrimStart().StartsWith("WHERE ", StringComparison.OrdinalIgnoreCase);
                if (isWhere && previousWhere)
                {
                    fragment = "AND " + fragment.TrimStart().Substring(6);
                }

                if (text.Length > 0)
                {
                    text.Append('\n');
                }

                text.Append(fragment);
                previousWhere = isWhere;
            }

            _sql = text.ToString();
            _arguments = arguments.ToArray();
        }
    }

    public class SqlJoinClause
    {
        private readonly Sql _sql;

        public SqlJoinClause(Sql sql)
        {
            _sql = sql;
        }

        public Sql On(string onClause, params object[] args) => _sql.Append("ON " + onClause, args);
    }

    internal static class ParameterRewriter
    {
        private static readonly Regex _token = new Regex(@"@@|@(\w+)", RegexOptions.Compiled);

        public static string Rewrite(string sql, object[] args, List<object> output, string prefix, bool keepEscapes)
        {
            args = args ?? new object[0];
            return _token.Replace(sql, m =>
            {
                if (m.Value == "@@")
                {
                    return keepEscapes ? "@@" : "@";
                }

                var value = Resolve(m.Groups[1].Value, args);
                if (value is IEnumerable && !(value is string) && !(value is byte[]))
                {
                    var names = new List<string>();
                    foreach (var item in (IEnumerable)value)
                    {
                        names.Add("@" + prefix + output.Count);
                        output.Add(item);
                    }

                    return names.Count == 0 ? "NULL" : string.Join(",", names);
                }

                output.Add(value);
                return "@" + prefix + (output.Count - 1);
            });
        }

        public static bool IsScalar(Type type)
        {
            type = Nullable.GetUnderlyingType(type) ?? type;
            return type.IsPrimitive || type.IsEnum || type == typeof(string) || type == typeof(decimal) || type == typeof(DateTime)
                || type == typeof(DateTimeOffset) || type == typeof(TimeSpan) || type == typeof(Guid) || type == typeof(byte[]);
        }

        private static object Resolve(string name, object[] args)
        {
            int index;
            if (int.TryParse(name, NumberStyles.None, CultureInfo.InvariantCulture, out index))
            {
                if (index >= args.Length)
                {
                    throw new ArgumentOutOfRangeException(nameof(args), "Parameter '@" + name + "' specified but only " + args.Length + " arguments supplied.");
                }

                return args[index];
            }

            foreach (var arg in args)
            {
                if (arg == null || IsScalar(arg.GetType()))
                {
                    continue;
                }

                var property = arg.GetType().GetProperty(name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
                if (property != null)
                {
                    return property.GetValue(arg, null);
                }
            }

            throw new ArgumentException("Parameter '@" + name + "' specified but none of the arguments has a property with that name.");
        }
    }
}
