/*
 * Records and reads, per application and entity type, the UTC moment something last changed,
 * stored as a string in Redis. The setters write the current UTC time in round-trip format, and
 * the getters parse it back with the same format so the value keeps its UTC kind. Every Redis call
 * sits inside a try/catch that logs the exception and carries on. A failed or missing read
 * therefore returns DateTime.MinValue, and a failed write changes nothing. Both the setters and
 * the getters build their key with one helper, so they always address the same entry.
 */
using Sony.Norraro.Contracts.Definitions;
using Sony.Norraro.Contracts.Entities;
using Sony.Norraro.ErrorLogging;
using StackExchange.Redis;
using System;
using System.Globalization;
using System.Threading.Tasks;

namespace Sony.Norraro.Core.LastModified
{
    public class LastModifiedFactory
    {
        private readonly ErrorLoggingManager _errorLoggingManager;
        private readonly IDatabase _redisDatabase;

        /// <summary>
        /// Prefix for every key, so these entries stay apart from other data in the same Redis
        /// database.
        /// </summary>
        private const string LastModifiedCacheKeyBase = "Last-Modified:";

        public LastModifiedFactory(ErrorLoggingManager errorLoggingManager, IDatabase redisDatabase)
        {
            _errorLoggingManager = errorLoggingManager;
            _redisDatabase = redisDatabase;
        }

        /// <summary>
        /// The key is the prefix, then the application ID, then the enum name, with no separator.
        /// For example, ID 7 and EntityType.Setting give "Last-Modified:7Setting". A null
        /// application drops the ID and gives "Last-Modified:Setting", one entry shared by all
        /// callers without an application.
        /// </summary>
        private string GetCacheKey(Application application, EntityType entityType)
        {
            return $"{LastModifiedCacheKeyBase}{application?.ID}{entityType}";
        }

        /// <summary>
        /// Returns DateTime.MinValue when the key is absent, the stored text does not parse, or
        /// Redis throws. Callers cannot tell these cases from "never modified".
        /// </summary>
        public DateTime GetLastModifyDate(Application application, EntityType entityType)
        {
            try
            {
                var lastModifyValue = _redisDatabase.StringGet(GetCacheKey(application, entityType));
                DateTime lastModifyDate;
                // RoundtripKind reads the trailing "Z" that ToString("o") writes, so the parsed
                // value has DateTimeKind.Utc rather than local time.
                if (lastModifyValue.HasValue && DateTime.TryParse(lastModifyValue, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out lastModifyDate))
                {
                    return lastModifyDate;
                }
            }
            catch (Exception ex)
            {
                _errorLoggingManager.LogError(ex);
            }

            return DateTime.MinValue;
        }

        /// <summary>
        /// The async form of GetLastModifyDate, with the same key, parsing and MinValue fallback.
        /// </summary>
        public async Task<DateTime> GetLastModifyDateAsync(Application application, EntityType entityType)
        {
            try
            {
                var lastModifyValue = await _redisDatabase.StringGetAsync(GetCacheKey(application, entityType));
                DateTime lastModifyDate;
                if (lastModifyValue.HasValue && DateTime.TryParse(lastModifyValue, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out lastModifyDate))
                {
                    return lastModifyDate;
                }
            }
            catch (Exception ex)
            {
                _errorLoggingManager.LogError(ex);
            }

            return DateTime.MinValue;
        }

        /// <summary>
        /// Overwrites the entry with the current UTC time. The value is written with no expiry
        /// argument, and exceptions are logged, not rethrown.
        /// </summary>
        public void SetLastModifyDate(Application application, EntityType entityType)
        {
            try
            {
                // The "o" format writes a round-trip string that the getters parse back without
                // losing precision or kind.
                _redisDatabase.StringSet(GetCacheKey(application, entityType), DateTime.UtcNow.ToString("o"));
            }
            catch (Exception ex)
            {
                _errorLoggingManager.LogError(ex);
            }
        }

        /// <summary>
        /// The async form of SetLastModifyDate. The await keeps a Redis failure inside this
        /// try/catch.
        /// </summary>
        public async Task SetLastModifyDateAsync(Application application, EntityType entityType)
        {
            try
            {
                await _redisDatabase.StringSetAsync(GetCacheKey(application, entityType), DateTime.UtcNow.ToString("o"));
            }
            catch (Exception ex)
            {
                _errorLoggingManager.LogError(ex);
            }
        }
    }
}
