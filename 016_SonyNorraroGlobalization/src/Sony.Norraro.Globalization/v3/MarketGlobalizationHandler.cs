/*
 * Front end for market translations that caches the full key-to-application map from
 * MarketGlobalizationFactory under one cache entry and filters it on each call. Value writes and
 * deletes clear that entry and stamp a last-modified date for the affected application, while key
 * changes stamp the global date. Key listings go straight to the database.
 */
using Sony.Norraro.Contracts.Definitions;
using Sony.Norraro.Core.LastModified;
using Sony.Norraro.DistributedCaching;
using System.Collections.Generic;
using System.Linq;

namespace Sony.Norraro.Globalization.v3
{
    public class MarketGlobalizationHandler
    {
        private readonly MarketGlobalizationFactory _factory;

        private readonly DistributedCacheHandler _cacheHandler;
        private readonly LastModifiedManager _lastModifiedManager;


        public MarketGlobalizationHandler(MarketGlobalizationFactory globalizationFactory, DistributedCacheHandler distributedCacheHandler, LastModifiedManager lastModifiedManager)
        {
            _factory = globalizationFactory;
            _cacheHandler = distributedCacheHandler;
            _lastModifiedManager = lastModifiedManager;
        }

        public void SetKey(MarketGlobalizationKey key)
        {
            _factory.SetKey(key);
            SetLastModifiedGlobal();
        }

        public List<MarketGlobalizationKey> GetKeys(string context = null)
        {
            return _factory.GetKeys(context);
        }

        public Dictionary<MarketGlobalizationKey, MarketGlobalizationValue> GetTranslations(int applicationId, string context = null, int? apiConsumerId = null)
        {
            var cacheKey = GetCacheKey();
            // Every call filters the same cached map, so the cache key does not depend on the
            // arguments.
            var translations = _cacheHandler.Get(cacheKey) as Dictionary<MarketGlobalizationKey, Dictionary<int, MarketGlobalizationValue>>;
            if (translations == null)
            {
                translations = _factory.GetTranslations();
                _cacheHandler.Put(cacheKey, translations);
            }

            // A null or whitespace context and a null apiConsumerId each mean no filter. Every
            // matching key is returned, mapped to its value for applicationId or to null: asking
            // for application 7 when a key only has a value for application 3 gives that key with
            // null.
            var result = translations
                .Where(kvp => (string.IsNullOrWhiteSpace(context) || kvp.Key.Context == context) && (!apiConsumerId.HasValue || kvp.Key.ApiConsumerId == apiConsumerId.Value))
                .ToDictionary(kvp => kvp.Key, kvp => kvp.Value.ContainsKey(applicationId) ? kvp.Value[applicationId] : null);

            return result;
        }

        public void SetTranslation(string key, string context, int apiConsumerId, int applicationId, string value)
        {
            _factory.SetTranslation(key, context, apiConsumerId, applicationId, value);

            SetLastModified(applicationId);
            ClearCache();
        }

        public MarketGlobalizationKey GetKey(string key, string context, int apiConsumerId)
        {
            return GetKeys().Single(k => k.Key == key && k.Context == context && k.ApiConsumerId == apiConsumerId);
        }

        public MarketGlobalizationValue GetTranslation(string key, string context, int applicationId)
        {
            // Only key text, context and application narrow the search, so Single throws if the
            // key text is absent or exists for more than one API consumer in the context. The
            // returned value is null when the application has none.
            return GetTranslations(applicationId, context).Single(t => t.Key.Key == key).Value;
        }

        public void DeleteKey(string key, string context, int apiConsumerId)
        {
            MarketGlobalizationKey globalizationKey = GetKey(key, context, apiConsumerId);

            if (key != null)
            {
                _factory.DeleteKey(globalizationKey);
                ClearCache();
                SetLastModifiedGlobal();
            }
        }

        public void DeleteValue(string key, string context, int apiConsumerId, int applicationId)
        {
            // The row is looked up directly in the database, not in the cache, and nothing happens
            // if it does not exist.
            var translation = _factory.GetTranslation(key, context, apiConsumerId, applicationId);

            if (translation != null)
            {
                _factory.DeleteValue(translation);
                ClearCache();
                SetLastModified(applicationId);
            }
        }

        public void SetLastModifiedGlobal()
        {
            // Casting null to Application selects the Application overload of SetLastModifyDate
            // instead of the int overload used by SetLastModified.
            _lastModifiedManager.SetLastModifyDate((Contracts.Entities.Application)null, EntityType.NewGlobalization);
        }

        public void SetLastModified(int applicationId)
        {
            _lastModifiedManager.SetLastModifyDate(applicationId, EntityType.NewGlobalization);
        }

        private string GetCacheKey()
        {
            return "MarketGlobalization_v4";
        }

        public void ClearCache()
        {
            _cacheHandler.Remove(GetCacheKey());
        }
    }
}
