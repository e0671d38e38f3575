/*
 * Plugs into PetaPoco as an IMapper, keeping its default table and column rules and adding value
 * converters for a few property types. Reading handles CultureInfo, List<string>, object and
 * SpotifyLink, while writing handles only CultureInfo and List<string>. Returning null from either
 * converter method leaves the type to PetaPoco's own handling.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using PetaPoco;
using Sony.Norraro.Contracts.Entities;

namespace Sony.Norraro.Contracts
{
    public class NorraroMapper : IMapper
    {
        public TableInfo GetTableInfo(Type pocoType)
        {
            return TableInfo.FromPoco(pocoType);
        }

        public ColumnInfo GetColumnInfo(PropertyInfo pocoProperty)
        {
            return ColumnInfo.FromProperty(pocoProperty);
        }

        /// <summary>
        /// Chosen by the target property's declared type. The database value is cast to string, so
        /// these properties must come from text columns.
        /// </summary>
        public Func<object, object> GetFromDbConverter(PropertyInfo targetProperty, Type sourceType)
        {
            // culture info
            if (targetProperty.PropertyType == typeof(CultureInfo))
            {
                return (x) => new CultureInfo((string)x);
            }

            // list of string
            if (targetProperty.PropertyType == typeof(List<string>))
            {
                return (x) =>
                {
                    var str = (string)x;
                    // Splits on every comma, so "a,b" gives ["a", "b"]; a blank or whitespace
                    // value gives null rather than an empty list.
                    return string.IsNullOrWhiteSpace(str) ? null : str.Split(',').ToList();
                };
            }
            
            // any object
            if (targetProperty.PropertyType == typeof(object))
            {
                return (x) =>
                {
                    var str = (string)x;
                    if (string.IsNullOrWhiteSpace(str))
                        return null;

                    try
                    {
                        // Text that is not valid JSON is caught and read as null instead of
                        // failing the whole row.
                        return JsonConvert.DeserializeObject(str);
                    }
                    catch (Exception)
                    {
                        return null;
                    }
                };
            }
            
            // spotify links
            if (targetProperty.PropertyType == typeof(SpotifyLink))
            {
                return (x) => new SpotifyLink((string)x, sendMetrics: false);
            }

            return null;
        }

        public Func<object, object> GetToDbConverter(PropertyInfo sourceProperty)
        {
            // culture info
            if (sourceProperty.PropertyType == typeof(CultureInfo))
            {
                return (x) => ((CultureInfo)x).Name;
            }

            // list of string
            if (sourceProperty.PropertyType == typeof(List<string>))
            {
                return (x) =>
                {
                    var list = (List<string>)x;
                    // Joins with commas, the inverse of the read converter. An empty list writes
                    // an empty string, which reads back as null.
                    return list == null ? null : string.Join(",", list);
                };
            }

            return null;
        }
    }
}
