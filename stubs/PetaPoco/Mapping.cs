// Stand-in for PetaPoco: mappers, table and column info.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace PetaPoco
{
    public interface IMapper
    {
        TableInfo GetTableInfo(Type pocoType);

        ColumnInfo GetColumnInfo(PropertyInfo pocoProperty);

        Func<object, object> GetFromDbConverter(PropertyInfo targetProperty, Type sourceType);

        Func<object, object> GetToDbConverter(PropertyInfo sourceProperty);
    }

    public class TableInfo
    {
        public string TableName { get; set; }

        public string PrimaryKey { get; set; }

        public bool AutoIncrement { get; set; }

        public static TableInfo FromPoco(Type pocoType)
        {
            var table = pocoType.GetCustomAttributes(typeof(TableNameAttribute), true).OfType<TableNameAttribute>().FirstOrDefault();
            var key = pocoType.GetCustomAttributes(typeof(PrimaryKeyAttribute), true).OfType<PrimaryKeyAttribute>().FirstOrDefault();
            return new TableInfo
            {
                TableName = table != null ? table.Value : pocoType.Name,
                PrimaryKey = key != null ? key.Value : "ID",
                AutoIncrement = key == null || key.AutoIncrement
            };
        }
    }

    public class ColumnInfo
    {
        public string ColumnName { get; set; }

        public bool ResultColumn { get; set; }

        public bool ForceToUtc { get; set; }

        public static ColumnInfo FromProperty(PropertyInfo pocoProperty)
        {
            if (pocoProperty.IsDefined(typeof(IgnoreAttribute), true))
            {
                return null;
            }

            var owner = pocoProperty.ReflectedType ?? pocoProperty.DeclaringType;
            var columns = pocoProperty.GetCustomAttributes(typeof(ColumnAttribute), true).OfType<ColumnAttribute>().ToList();
            if (columns.Count == 0 && owner.IsDefined(typeof(ExplicitColumnsAttribute), true))
            {
                return null;
            }

            return new ColumnInfo
            {
                ColumnName = columns.Select(c => c.Name).FirstOrDefault(n => !string.IsNullOrEmpty(n)) ?? pocoProperty.Name,
                ResultColumn = columns.Any(c => c is ResultColumnAttribute),
                ForceToUtc = columns.Any(c => c.ForceToUtc)
            };
        }
    }

    public class StandardMapper : IMapper
    {
        public TableInfo GetTableInfo(Type pocoType) => TableInfo.FromPoco(pocoType);

        public ColumnInfo GetColumnInfo(PropertyInfo pocoProperty) => ColumnInfo.FromProperty(pocoProperty);

        public Func<object, object> GetFromDbConverter(PropertyInfo targetProperty, Type sourceType) => null;

        public Func<object, object> GetToDbConverter(PropertyInfo sourceProperty) => null;
    }

    public static class Mappers
    {
        private static readonly ConcurrentDictionary<Type, IMapper> _mappers = new ConcurrentDictionary<Type, IMapper>();
        private static readonly IMapper _default = new StandardMapper();

        public static void Register(Type pocoType, IMapper mapper)
        {
            _mappers[pocoType] = mapper;
            PocoData.Flush();
        }

        /// <summary>
        /// Looks mappers up by exact type only; PetaPoco also lets a mapper be registered for a
        /// whole assembly and checks that after the type, which this stub can neither register nor
        /// find.
        /// </summary>
        public static IMapper GetMapper(Type pocoType, IMapper defaultMapper = null)
        {
            return _mappers.TryGetValue(pocoType, out var mapper) ? mapper : defaultMapper ?? _default;
        }
    }

    internal sealed class PocoColumn
    {
        public PropertyInfo Property;
        public ColumnInfo Info;
    }

    internal sealed class PocoData
    {
        private static readonly ConcurrentDictionary<Type, PocoData> _cache = new ConcurrentDictionary<Type, PocoData>();
        private readonly Dictionary<string, PocoColumn> _byName = new Dictionary<string, PocoColumn>(StringComparer.OrdinalIgnoreCase);

        private PocoData(Type type)
        {
            Mapper = Mappers.GetMapper(type);
            Table = Mapper.GetTableInfo(type);
            Columns = new List<PocoColumn>();
            foreach (var property in type.GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                if (property.GetIndexParameters().Length > 0)
                {
                    continue;
                }

                var info = Mapper.GetColumnInfo(property);
                if (info == null || _byName.ContainsKey(info.ColumnName))
                {
                    continue;
                }

                var column = new PocoColumn { Property = property, Info = info };
                Columns.Add(column);
                _byName[info.ColumnName] = column;
            }

            Key = Table.PrimaryKey == null ? null : FindColumn(Table.PrimaryKey);
        }

        public IMapper Mapper { get; }

        public TableInfo Table { get; }

        public List<PocoColumn> Columns { get; }

        public PocoColumn Key { get; }

        public static PocoData ForType(Type type) => _cache.GetOrAdd(type, t => new PocoData(t));

        public static void Flush()
        {
            _cache.Clear();
        }

        public PocoColumn FindColumn(string name)
        {
            if (_byName.TryGetValue(name, out var column))
            {
                return column;
            }

            return Columns.FirstOrDefault(c => string.Equals(c.Property.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        public object GetDbValue(PocoColumn column, object poco)
        {
            var value = column.Property.GetValue(poco, null);
            var converter = value == null ? null : Mapper.GetToDbConverter(column.Property);
            return converter != null ? converter(value) : value;
        }

        public object GetKeyValue(object poco)
        {
            if (Key == null)
            {
                throw new InvalidOperationException("Type " + poco.GetType().Name + " has no property for primary key '" + Table.PrimaryKey + "'.");
            }

            return Key.Property.GetValue(poco, null);
        }
    }
}
