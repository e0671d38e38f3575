// Stands in for Nancy 1.x: DynamicDictionary and DynamicDictionaryValue (route parameters, Request.Query/Form, NancyContext.Parameters).
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Dynamic;
using System.Globalization;
using System.Linq;

namespace Nancy
{
    public class DynamicDictionary : DynamicObject
    {
        private readonly Dictionary<string, object> values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        public dynamic this[string name]
        {
            get => new DynamicDictionaryValue(name != null && values.TryGetValue(name, out var v) ? v : null);
            set => values[name] = value is DynamicDictionaryValue d ? d.Value : (object)value;
        }

        internal IEnumerable<string> Keys => values.Keys;

        internal object Raw(string name) => name != null && values.TryGetValue(name, out var v) ? v : null;

        internal void Add(string name, string value) =>
            values[name] = values.TryGetValue(name, out var old) && old != null ? old + "," + value : value;

        public override bool TryGetMember(GetMemberBinder binder, out object result)
        {
            result = new DynamicDictionaryValue(Raw(binder.Name));
            return true;
        }

        public override bool TrySetMember(SetMemberBinder binder, object value)
        {
            this[binder.Name] = value;
            return true;
        }

        public override IEnumerable<string> GetDynamicMemberNames() => values.Keys;
    }

    public class DynamicDictionaryValue : DynamicObject, IEquatable<DynamicDictionaryValue>, IConvertible
    {
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        public DynamicDictionaryValue(object value) { Value = value; }

        public object Value { get; }

        public bool HasValue => Value != null;

        private bool Blank => Value == null || (Value is string s && s.Trim().Length == 0);

        private static string Str(object v) => v as string ?? Convert.ToString(v, Inv);

        public static bool operator ==(DynamicDictionaryValue left, object right)
        {
            var a = left?.Value;
            var b = right is DynamicDictionaryValue d ? d.Value : right;
            if (a == null || b == null) return a == null && b == null;
            if (a.Equals(b)) return true;
            // If either side is a string, the two values are compared by their invariant text, so
            // "1" == 1 is true here. Nancy's operator only calls Equals on the stored value, so
            // the same comparison is false there.
            if (a is string || b is string) return Str(a) == Str(b);
            try { return TryConvertTo(a, b.GetType(), out var c) && b.Equals(c); }
            catch (Exception e) when (e is FormatException || e is InvalidCastException || e is OverflowException || e is ArgumentException) { return false; }
        }

        public static bool operator !=(DynamicDictionaryValue left, object right) => !(left == right);

        public static implicit operator string(DynamicDictionaryValue d) => d?.Value == null ? null : Str(d.Value);
        public static implicit operator int(DynamicDictionaryValue d) => d?.Value == null ? 0 : d.Value is string s ? int.Parse(s, Inv) : Convert.ToInt32(d.Value, Inv);
        public static implicit operator long(DynamicDictionaryValue d) => d?.Value == null ? 0 : d.Value is string s ? long.Parse(s, Inv) : Convert.ToInt64(d.Value, Inv);
        public static implicit operator double(DynamicDictionaryValue d) => d?.Value == null ? 0 : d.Value is string s ? double.Parse(s, Inv) : Convert.ToDouble(d.Value, Inv);
        public static implicit operator decimal(DynamicDictionaryValue d) => d?.Value == null ? 0 : d.Value is string s ? decimal.Parse(s, Inv) : Convert.ToDecimal(d.Value, Inv);
        public static implicit operator DateTime(DynamicDictionaryValue d) => d?.Value == null ? default(DateTime) : d.Value is string s ? DateTime.Parse(s, Inv) : Convert.ToDateTime(d.Value, Inv);
        public static implicit operator Guid(DynamicDictionaryValue d) => d?.Value == null ? Guid.Empty : d.Value is Guid g ? g : Guid.Parse(Str(d.Value));

        public static implicit operator bool(DynamicDictionaryValue d)
        {
            if (d?.Value == null) return false;
            if (d.Value is string s) return !bool.TryParse(s, out var b) || b;
            return Convert.ToBoolean(d.Value, Inv);
        }

        public static implicit operator int?(DynamicDictionaryValue d) => d == null || d.Blank ? (int?)null : (int)d;
        public static implicit operator long?(DynamicDictionaryValue d) => d == null || d.Blank ? (long?)null : (long)d;
        public static implicit operator double?(DynamicDictionaryValue d) => d == null || d.Blank ? (double?)null : (double)d;
        public static implicit operator decimal?(DynamicDictionaryValue d) => d == null || d.Blank ? (decimal?)null : (decimal)d;
        public static implicit operator bool?(DynamicDictionaryValue d) => d == null || d.Blank ? (bool?)null : (bool)d;
        public static implicit operator DateTime?(DynamicDictionaryValue d) => d == null || d.Blank ? (DateTime?)null : (DateTime)d;
        public static implicit operator Guid?(DynamicDictionaryValue d) => d == null || d.Blank ? (Guid?)null : (Guid)d;

        public override bool TryConvert(ConvertBinder binder, out object result) => TryConvertTo(Value, binder.Type, out result);

        internal static bool TryConvertTo(object value, Type type, out object result)
        {
            result = null;
            var under = Nullable.GetUnderlyingType(type);
            if (value is DynamicDictionaryValue dv) value = dv.Value;
            if (value == null || (under != null && value is string b && b.Trim().Length == 0))
            {
                if (type.IsValueType && under == null) result = Activator.CreateInstance(type);
                return true;
            }
            var t = under ?? type;
            if (t.IsInstanceOfType(value)) { result = value; return true; }
            var s = Str(value);
            if (t == typeof(bool)) result = (bool)new DynamicDictionaryValue(value);
            else if (t.IsEnum) result = Enum.Parse(t, s, true);
            else if (t == typeof(Guid)) result = Guid.Parse(s);
            else if (t == typeof(DateTime)) result = (DateTime)new DynamicDictionaryValue(value);
            else if (ElementType(t) is Type e)
            {
                var items = s.Split(',').Select(x => TryConvertTo(x, e, out var r) ? r : throw new InvalidCastException()).ToList();
                var array = Array.CreateInstance(e, items.Count);
                for (var i = 0; i < items.Count; i++) array.SetValue(items[i], i);
                result = t.IsArray ? array : Activator.CreateInstance(typeof(List<>).MakeGenericType(e), array);
            }
            else if (value is IConvertible && typeof(IConvertible).IsAssignableFrom(t)) result = Convert.ChangeType(value, t, Inv);
            else
            {
                var converter = TypeDescriptor.GetConverter(t);
                if (!converter.CanConvertFrom(typeof(string))) return false;
                result = converter.ConvertFromInvariantString(s);
            }
            return true;
        }

        private static Type ElementType(Type t)
        {
            if (t == typeof(string)) return null;
            if (t.IsArray) return t.GetElementType();
            if (!t.IsGenericType || t.GetGenericArguments().Length != 1) return null;
            var e = t.GetGenericArguments()[0];
            return t.IsAssignableFrom(typeof(List<>).MakeGenericType(e)) ? e : null;
        }

        public bool Equals(DynamicDictionaryValue other) => this == (object)other;
        public override bool Equals(object obj) => this == obj;
        public override int GetHashCode() => Value?.GetHashCode() ?? 0;
        /// <summary>
        /// A missing value gives an empty string here. Nancy's ToString falls back to the object's
        /// default ToString, which is the type name.
        /// </summary>
        public override string ToString() => Value == null ? string.Empty : Str(Value);

        TypeCode IConvertible.GetTypeCode() => Value == null ? TypeCode.Empty : Type.GetTypeCode(Value.GetType());
        bool IConvertible.ToBoolean(IFormatProvider p) => (bool)this;
        char IConvertible.ToChar(IFormatProvider p) => Convert.ToChar(Value, p);
        sbyte IConvertible.ToSByte(IFormatProvider p) => Convert.ToSByte(Value, p);
        byte IConvertible.ToByte(IFormatProvider p) => Convert.ToByte(Value, p);
        short IConvertible.ToInt16(IFormatProvider p) => Convert.ToInt16(Value, p);
        ushort IConvertible.ToUInt16(IFormatProvider p) => Convert.ToUInt16(Value, p);
        int IConvertible.ToInt32(IFormatProvider p) => (int)this;
        uint IConvertible.ToUInt32(IFormatProvider p) => Convert.ToUInt32(Value, p);
        long IConvertible.ToInt64(IFormatProvider p) => (long)this;
        ulong IConvertible.ToUInt64(IFormatProvider p) => Convert.ToUInt64(Value, p);
        float IConvertible.ToSingle(IFormatProvider p) => Convert.ToSingle(Value, p);
        double IConvertible.ToDouble(IFormatProvider p) => (double)this;
        decimal IConvertible.ToDecimal(IFormatProvider p) => (decimal)this;
        DateTime IConvertible.ToDateTime(IFormatProvider p) => (DateTime)this;
        string IConvertible.ToString(IFormatProvider p) => (string)this;
        object IConvertible.ToType(Type t, IFormatProvider p) => TryConvertTo(Value, t, out var r) ? r : throw new InvalidCastException();
    }
}
