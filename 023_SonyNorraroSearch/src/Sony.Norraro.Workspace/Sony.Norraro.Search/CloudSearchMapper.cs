/*
 * Turns CloudSearch hits into instances of a chosen class by reflection. The list overload
 * projects each hit through the single-hit overload. That overload builds an object only when the
 * hit's "typename" field matches the class's simple name; otherwise it returns null. Each public
 * readable and writable property is filled from the field named after it in lower case, and the
 * text is converted according to the property's type.
 */
namespace Sony.Norraro.Search
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using System.Reflection;
    using Amazon.CloudSearchDomain.Model;

    /// <summary>
    /// Maps search hits from Search service provider to object
    /// </summary>
    public class CloudSearchMapper
    {
        /// <summary>
        /// Maps List of hits to List or objects defined by type
        /// </summary>
        /// <typeparam name="T">Resulting object type. Should be a class.</typeparam>
        /// <param name="hits">Hits list from the cloudsearch request.</param>
        /// <returns>IEnumerable of T</returns>
        public IEnumerable<T> Map<T>(Hits hits) where T : class, new()
        {
            // Select is deferred, so mapping happens only on enumeration, and hits of other types
            // come out as null entries rather than being dropped.
            return hits.Hit.Select(Map<T>);
        }

        /// <summary>
        /// Maps Hit to class
        /// </summary>
        /// <typeparam name="T">Resulting object type. Should be a class</typeparam>
        /// <param name="hit">Hit from the cloudsearch response</param>
        /// <returns>The object</returns>
        public T Map<T>(Hit hit) where T : class, new()
        {
            Type type = typeof(T);

            // Check if hit is of this type.
            string typename = hit.Fields["typename"].FirstOrDefault();
            // The comparison is against Type.Name, so namespaces are ignored and the match is
            // case-sensitive.
            if (typename == type.Name)
            {
                var value = new T();
                foreach (PropertyInfo prop in GetProperties<T>(type))
                {
                    // For example, a property named ReleaseYear reads the field "releaseyear";
                    // properties with no matching field keep their default values.
                    string fieldName = prop.Name.ToLower();
                    if (hit.Fields.TryGetValue(fieldName, out var fieldValues))
                    {
                        if (prop.PropertyType == typeof(List<string>))
                        {
                            // The hit's own list instance is assigned, so the mapped object and
                            // the hit share it.
                            prop.SetValue(value, hit.Fields[fieldName]);
                            continue;
                        }

                        if (prop.PropertyType == typeof(string))
                        {
                            prop.SetValue(value, hit.Fields[fieldName].FirstOrDefault());
                        }
                        else if (prop.PropertyType == typeof(int))
                        {
                            // Parse uses the current culture and throws if the first value is not
                            // a valid integer, which stops mapping of the whole hit.
                            int intValue = int.Parse(fieldValues.First());
                            prop.SetValue(value, intValue);
                        }
                        else if (prop.PropertyType == typeof(long?))
                        {
                            // An unparseable value leaves the nullable property null instead of
                            // throwing.
                            if (long.TryParse(fieldValues.First(), out var longValue))
                            {
                                prop.SetValue(value, longValue);
                            }
                        }
                        else if (prop.PropertyType == typeof(int?))
                        {
                            if (int.TryParse(fieldValues.First(), out int intValue))
                            {
                                prop.SetValue(value, intValue);
                            }
                        }
                        else if (prop.PropertyType == typeof(bool))
                        {
                            // Only the exact text "1" sets true; any other value leaves the
                            // property false.
                            if (fieldValues.First() == "1")
                            {
                                prop.SetValue(value, true);
                            }
                        }
                        else if (prop.PropertyType == typeof(double))
                        {
                            double doubleValue = double.Parse(fieldValues.First());
                            prop.SetValue(value, doubleValue);
                        }
                        else if (prop.PropertyType == typeof(double?))
                        {
                            foreach (string fieldValue in fieldValues)
                            {
                                // Every value is tried in turn and the first one that parses wins:
                                // ["n/a", "3.5"] gives 3.5. With only AllowDecimalPoint and the
                                // invariant culture, "-2.5" and "1,000" are rejected.
                                if (double.TryParse(fieldValue, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var doubleValue))
                                {
                                    prop.SetValue(value, doubleValue);
                                    break;
                                }
                            }
                        }
                        else if (prop.PropertyType == typeof(float))
                        {
                            // Property types not listed above are skipped and keep their defaults.
                            float floatValue = float.Parse(fieldValues.First());
                            prop.SetValue(value, floatValue);
                        }
                    }
                }

                return value;
            }

            return default;
        }

        private static IEnumerable<PropertyInfo> GetProperties<T>(Type type) where T : class, new()
        {
            // Properties lacking either a getter or a setter are ignored.
            return type.GetProperties(BindingFlags.Public | BindingFlags.Instance).Where(p => p.CanWrite && p.CanRead);
        }
    }
}
