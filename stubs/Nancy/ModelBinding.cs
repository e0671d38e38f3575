// Stands in for Nancy 1.x Nancy.ModelBinding: Bind from the JSON body, then form, query and route parameters; plus the Nancy.Validation namespace.
using System;
using System.Collections;
using System.Dynamic;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Text;
using Nancy.Responses;

namespace Nancy.ModelBinding
{
    public static class ModuleExtensions
    {
        public static TModel Bind<TModel>(this INancyModule module) => (TModel)Binder.Bind(module.Context, typeof(TModel), new string[0]);

        public static TModel Bind<TModel>(this INancyModule module, params string[] blacklistedProperties) =>
            (TModel)Binder.Bind(module.Context, typeof(TModel), blacklistedProperties ?? new string[0]);

        public static TModel Bind<TModel>(this INancyModule module, params Expression<Func<TModel, object>>[] blacklistedProperties) =>
            (TModel)Binder.Bind(module.Context, typeof(TModel), (blacklistedProperties ?? new Expression<Func<TModel, object>>[0]).Select(MemberName).ToArray());

        public static dynamic Bind(this INancyModule module) => new DynamicBinder(module.Context, new string[0]);

        public static dynamic Bind(this INancyModule module, params string[] blacklistedProperties) => new DynamicBinder(module.Context, blacklistedProperties ?? new string[0]);

        private static string MemberName<TModel>(Expression<Func<TModel, object>> expression)
        {
            var body = expression.Body is UnaryExpression u ? u.Operand : expression.Body;
            return (body as MemberExpression)?.Member.Name;
        }

        private sealed class DynamicBinder : DynamicObject
        {
            private readonly NancyContext context;
            private readonly string[] blacklist;

            public DynamicBinder(NancyContext context, string[] blacklist)
            {
                this.context = context;
                this.blacklist = blacklist;
            }

            public override bool TryConvert(ConvertBinder binder, out object result)
            {
                result = Binder.Bind(context, binder.Type, blacklist);
                return true;
            }
        }
    }

    internal static class Binder
    {
        public static object Bind(NancyContext context, Type type, string[] blacklist)
        {
            var request = context.Request;
            var contentType = request.Headers.ContentType ?? string.Empty;
            object model = null;
            if (contentType.IndexOf("form", StringComparison.OrdinalIgnoreCase) < 0)
            {
                var body = request.ReadBody(Encoding.UTF8).Trim();
                if (body.Length > 0 && (contentType.IndexOf("json", StringComparison.OrdinalIgnoreCase) >= 0 || body[0] == '{' || body[0] == '['))
                    model = (context.JsonSerializer ?? new DefaultJsonSerializer()).Serializer.Deserialize(new StringReader(body), type);
            }
            if (type == typeof(string) || type.IsValueType || typeof(IEnumerable).IsAssignableFrom(type))
                return model ?? (type.IsValueType ? Activator.CreateInstance(type) : null);
            model = model ?? Create(type);
            if (model == null) return null;
            var fresh = blacklist.Length > 0 ? Create(type) : null;
            var members = type.GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Where(p => p.CanWrite && p.GetSetMethod() != null && p.GetIndexParameters().Length == 0).Cast<MemberInfo>()
                .Concat(type.GetFields(BindingFlags.Public | BindingFlags.Instance).Where(f => !f.IsInitOnly));
            foreach (var member in members)
            {
                var property = member as PropertyInfo;
                var field = member as FieldInfo;
                var memberType = property?.PropertyType ?? field.FieldType;
                void Set(object v) { if (property != null) property.SetValue(model, v); else field.SetValue(model, v); }
                if (blacklist.Contains(member.Name, StringComparer.OrdinalIgnoreCase))
                {
                    if (fresh != null) Set(property != null ? (property.CanRead ? property.GetValue(fresh) : null) : field.GetValue(fresh));
                    continue;
                }
                var raw = (request.Form as DynamicDictionary)?.Raw(member.Name) ?? (request.Query as DynamicDictionary)?.Raw(member.Name) ?? (context.Parameters as DynamicDictionary)?.Raw(member.Name);
                if (raw == null) continue;
                try { if (DynamicDictionaryValue.TryConvertTo(raw, memberType, out var value)) Set(value); }
                catch (Exception e) when (e is FormatException || e is InvalidCastException || e is OverflowException || e is ArgumentException || e is NotSupportedException) { }
            }
            return model;
        }

        private static object Create(Type type) => type.GetConstructor(Type.EmptyTypes) != null ? Activator.CreateInstance(type) : null;
    }
}

namespace Nancy.Validation
{
    public class ModelValidationException : Exception
    {
        public ModelValidationException(string message) : base(message) { }
    }
}
