/*
 * Cached access to the key/value schema of GlobalizationFactory2. All values are cached as one
 * list under a single entry, which is loaded on a miss and removed after AddKey, SetTranslation
 * and DeleteKey. Key lookups through GetKeys and GetKey always query the database.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Globalization;
using Sony.Norraro.Core.LastModified;
using Sony.Norraro.DistributedCaching;

namespace Sony.Norraro.Globalization
{
    public class GlobalizationHandler2
    {
        private readonly GlobalizationFactory2 _factory;
        private readonly LastModifiedManager _lastModifiedManager;
        private readonly DistributedCacheHandler _cacheHandler;

        public GlobalizationHandler2(GlobalizationFactory2 globalizationFactory, DistributedCacheHandler distributedCacheHandler, LastModifiedManager lastModifiedManager)
        {
            _factory = globalizationFactory;
            _lastModifiedManager = lastModifiedManager;
            _cacheHandler = distributedCacheHandler;
        }
        
        public GlobalizationKey AddKey(string key)
        {
            ClearCache();
            return _factory.AddKey(key);
        }

        public List<GlobalizationKey> GetKeys()
        {
            return _factory.GetKeys();
        }

        private List<GlobalizationValue> GetTranslations()
        {
            var cacheKey = GetCacheKey();
            // The as cast turns a missing or differently typed cache entry into null, which
            // triggers a reload.
            var translations = _cacheHandler.Get(cacheKey) as List<GlobalizationValue>;
            if (translations == null)
            {
                translations = _factory.GetTranslations();
                _cacheHandler.Put(cacheKey, translations);
            }

            return translations;
        }

        public List<CultureInfo> GetTranslatedLanguages()
        {
            // A culture counts as translated when at least one of its values is non-empty: sv-SE
            // with values null and "Hej" is listed, while a culture whose values are all null or
            // empty is not.
            return GetTranslations().GroupBy(t => t.CultureInfo).Where(t => t.Any(v => !string.IsNullOrEmpty(v.Value))).Select(t => t.Key).Distinct().ToList();
        }

        public void SetTranslation(GlobalizationKey key, CultureInfo culture, string value)
        {
            _factory.SetTranslation(key.Id, culture, value);
            ClearCache();
        }


        public List<GlobalizationValue> GetTranslations(CultureInfo culture)
        {
            // Cultures are compared with CultureInfo.Equals, not by Name as GlobalizationHandler
            // does.
            return GetTranslations().Where(c => c.CultureInfo.Equals(culture)).ToList();
        }

        private string GetCacheKey()
        {
            return "Translations2:";
        }

        private void ClearCache()
        {
            _cacheHandler.Remove(GetCacheKey());
        }

        public GlobalizationKey GetKey(int keyId)
        {
            // Single throws when no key, or more than one, has the id.
            return GetKeys().Single(k => k.Id == keyId);
        }

        public void DeleteKey(GlobalizationKey key)
        {
            _factory.DeleteKey(key);
            ClearCache();
        }
    }
}
