/*
 * Serves translations for the single-table schema through a cache. Reads take the whole
 * key-to-culture map from the distributed cache, load it from GlobalizationFactory on a miss, and
 * then pick out one culture. Writes go to the database, stamp a last-modified date for the
 * application and drop the cache entry, so the next read reloads the table.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Sony.Norraro.Contracts.Definitions;
using Sony.Norraro.Contracts.Entities;
using Sony.Norraro.Core.LastModified;
using Sony.Norraro.DistributedCaching;

namespace Sony.Norraro.Globalization
{
    public class GlobalizationHandler
    {
        private readonly GlobalizationFactory _factory;
        private readonly LastModifiedManager _lastModifiedManager;
        private readonly DistributedCacheHandler _cacheHandler;

        public GlobalizationHandler(GlobalizationFactory globalizationFactory, DistributedCacheHandler distributedCacheHandler, LastModifiedManager lastModifiedManager)
        {
            _factory = globalizationFactory;
            _lastModifiedManager = lastModifiedManager;
            _cacheHandler = distributedCacheHandler;
        }

        private Dictionary<string, Dictionary<CultureInfo, string>> GetTranslations()
        {
            // The direct cast throws if an object of another type is stored under this cache key;
            // a null result counts as a miss and triggers a reload.
            Dictionary<string, Dictionary<CultureInfo, string>> translations = (Dictionary<string, Dictionary<CultureInfo, string>>)_cacheHandler.Get(GetCacheKey());
            if (translations == null)
            {
                translations = _factory.GetTranslations();
                _cacheHandler.Put(GetCacheKey(), translations);
            }

            return translations;
        }

        public void SetTranslation(string key, Application application, string value)
        {
            _factory.SetTranslation(key, application, value);
            _lastModifiedManager.SetLastModifyDate(application, EntityType.Globalization);
            ClearCache();
        }

        public Dictionary<string, string> GetTranslations(CultureInfo culture)
        {
            var response = new Dictionary<string, string>();

            foreach (var value in GetTranslations())
            {
                // Cultures are matched by Name. When a key has no text for the culture,
                // FirstOrDefault returns a default pair whose Key is null, so that key maps to an
                // empty string: asking for de-DE when only en-US and sv-SE exist yields "".
                var val = value.Value.FirstOrDefault(c => c.Key.Name == culture.Name);

                string result = string.Empty;
                if (val.Key != null)
                {
                    result = val.Value;
                }

                response.Add(value.Key, result);
            }

            return response;
        }

        public Dictionary<string, string> GetTranslations(Application application)
        {
            return GetTranslations(application.CultureInfo);
        }

        private string GetCacheKey()
        {
            return "Translations:";
        }

        private void ClearCache()
        {
            _cacheHandler.Remove(GetCacheKey());
        }
    }
}
