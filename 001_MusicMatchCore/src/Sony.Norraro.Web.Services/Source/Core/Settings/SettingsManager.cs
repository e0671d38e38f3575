/*
 * Serves typed settings for an application from one dictionary per application in the distributed
 * cache, with values in string form. Each getter reads the cached dictionary, loads it from the
 * settings factory and caches it on a miss, then parses the value it needs. Each setter saves to
 * the database, stamps the Setting last-modified time, then removes the cached dictionary, so the
 * next read reloads fresh values. Missing or unparsable values come back as 0 for numbers and as
 * string.Empty for strings.
 */
using Sony.Norraro.Contracts.Definitions;
using Sony.Norraro.Contracts.Entities;
using Sony.Norraro.Core.LastModified;
using Sony.Norraro.DistributedCaching;
using System.Collections.Generic;

namespace Sony.Norraro.Core.Settings
{
    public class SettingsManager
    {
        public const string LastFMBaseUrl = "http://userserve-ak.last.fm/serve";
        public const string LastFMImageSize = "126";

        private readonly DistributedCacheHandler _cacheHandler;
        private readonly LastModifiedManager _lastModifiedManager;
        private readonly SettingsFactory _settingsFactory;

        public SettingsManager(DistributedCacheHandler distributedCacheHandler, LastModifiedManager lastModifiedManager, SettingsFactory settingsFactory)
        {
            _cacheHandler = distributedCacheHandler;
            _lastModifiedManager = lastModifiedManager;
            _settingsFactory = settingsFactory;
        }

        /// <summary>
        /// A missing key or a value that Int32.TryParse rejects gives 0. For example "12" gives 12,
        /// and "abc" or "1.5" give 0. A stored 0 and an absent key look the same to the caller.
        /// </summary>
        public int GetIntSetting(string key, Application application)
        {
            string cacheKey = GetSettingCacheKey(application);
            // The cast assumes the cache holds the dictionary stored by Put below. A null result
            // counts as a miss.
            var settings = (Dictionary<string, string>)_cacheHandler.Get(cacheKey);
            if (settings == null)
            {
                settings = _settingsFactory.GetSettings(application);
                _cacheHandler.Put(cacheKey, settings);
            }
            System.Int32 val;
            if (settings.ContainsKey(key) && System.Int32.TryParse(settings[key], out val))
                return val;
            return 0;
        }

        /// <summary>
        /// A null value becomes an empty string through Nullable.ToString(), and GetIntSetting
        /// later reads that as 0. The database save comes before the cache eviction, so a reload
        /// after eviction sees the new value.
        /// </summary>
        public void SetIntSetting(string key, int? value, Application application)
        {
            _settingsFactory.SaveSetting(key, value.ToString(), application);
            _lastModifiedManager.SetLastModifyDate(application, EntityType.Setting);
            // Only this application's cached dictionary is dropped. Other applications keep their
            // cached settings.
            ClearCache(application);
        }

        /// <summary>
        /// Double.TryParse here uses the current culture, so the decimal separator it accepts
        /// depends on the thread culture. A missing or unparsable value gives 0.
        /// </summary>
        public double GetDoubleSetting(string key, Application application)
        {
            string cacheKey = GetSettingCacheKey(application);
            var settings = (Dictionary<string, string>)_cacheHandler.Get(cacheKey);
            if (settings == null)
            {
                settings = _settingsFactory.GetSettings(application);
                _cacheHandler.Put(cacheKey, settings);
            }
            double val;
            if (settings.ContainsKey(key) && System.Double.TryParse(settings[key], out val))
                return val;
            return 0;
        }

        /// <summary>
        /// Like SetIntSetting: a null value is stored as an empty string, and the double is turned
        /// into text with the current culture.
        /// </summary>
        public void SetDoubleSetting(string key, double? value, Application application)
        {
            _settingsFactory.SaveSetting(key, value.ToString(), application);
            _lastModifiedManager.SetLastModifyDate(application, EntityType.Setting);
            ClearCache(application);
        }

        public void SetStringSetting(string key, string value, Application application)
        {
            _settingsFactory.SaveSetting(key, value, application);
            _lastModifiedManager.SetLastModifyDate(application, EntityType.Setting);
            ClearCache(application);
        }

        /// <summary>
        /// Returns the raw stored text, or string.Empty when the key is absent.
        /// </summary>
        public string GetStringSetting(string key, Application application)
        {
            string cacheKey = GetSettingCacheKey(application);
            var settings = (Dictionary<string, string>)_cacheHandler.Get(cacheKey);
            if (settings == null)
            {
                settings = _settingsFactory.GetSettings(application);
                _cacheHandler.Put(cacheKey, settings);
            }
            if (settings.ContainsKey(key))
                return settings[key];
            return string.Empty;
        }
        
        /// <summary>
        /// Public so callers can force a reload after changing the table some other way than these
        /// setters.
        /// </summary>
        public void ClearCache(Application application)
        {
            _cacheHandler.Remove(GetSettingCacheKey(application));
        }
        
        /// <summary>
        /// The key is "Settings-1.0:" plus the ID, for example ID 42 gives "Settings-1.0:42". A
        /// null application gives "Settings-1.0:null".
        /// </summary>
        private string GetSettingCacheKey(Application app)
        {
            return "Settings-1.0:" + (app != null ? app.ID.ToString() : "null");
        }
    }
}
