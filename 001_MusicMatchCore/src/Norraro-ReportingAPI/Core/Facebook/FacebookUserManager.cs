/*
 * Serves sorted NativeFacebookUserInfo lists from the distributed cache, with one entry for all
 * users and one for each requested culture. A per-culture list is built by filtering the all-users
 * list to the same country and is cached under its own key. Saving a user goes through the factory
 * and then removes every key this instance has produced.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Norraro.Core.FacebookUsers.Data;
using Sony.Norraro.DistributedCaching;

namespace Sony.Norraro.Core.Facebook
{
    public class FacebookUserManager
    {
        private readonly FacebookUserFactory factory;
        private readonly DistributedCacheHandler cacheHandler;
        /// <summary>
        /// Holds each culture used to build a key so ClearCache can remove its entry; keys built by
        /// other instances are not here.
        /// </summary>
        private readonly HashSet<CultureInfo> cachedCultures = new HashSet<CultureInfo>();

        public FacebookUserManager(FacebookUserFactory factory, DistributedCacheHandler cacheHandler)
        {
            this.factory = factory;
            this.cacheHandler = cacheHandler;
        }


        public void SaveFacebookUser(FacebookUser facebookUser)
        {
            factory.SaveFacebookUser(facebookUser);
            ClearCache();
        }

        public List<NativeFacebookUserInfo> GetFacebookUsers(CultureInfo culture)
        {
            var cacheKey = GetCacheKey(culture);
            var cachedValue = cacheHandler.GetList<NativeFacebookUserInfo>(cacheKey);
            if (cachedValue != null)
                return cachedValue;

            // With a culture, recursing with null reuses the cached, already sorted all-users list
            // and fills that entry if it was missing.
            var entities = culture != null ? GetFacebookUsers(null) : factory.GetFacebookUsers().Select(u => u.NativeFacebookUserInfo).ToList();

            if (culture != null)
            {
                entities = entities.Where(u => u.Culture != null && IsSameCountry(u.Culture, culture)).ToList();
            }

            entities =
                entities.OrderBy(u => u.FirstName).ThenBy(u => u.LastName)
                    .ToList();

            cacheHandler.PutList(cacheKey, entities);

            return entities;
        }

        private static bool IsSameCountry(CultureInfo cultureInfo, CultureInfo culture)
        {
            var regionInfoA = new RegionInfo(cultureInfo.LCID);
            var regionInfoB = new RegionInfo(culture.LCID);

            // Cultures match by country only: en-GB and cy-GB both give GB and match, while fr-FR
            // and fr-CA give FR and CA and do not.
            return regionInfoA.TwoLetterISORegionName == regionInfoB.TwoLetterISORegionName;
        }

        public string GetCacheKey(CultureInfo culture)
        {
            if (culture != null)
                cachedCultures.Add(culture);
            // For example, null gives FacebookUsersnull and en-US gives FacebookUsersen-US.
            return "FacebookUsers" + (culture != null ? culture.Name : "null");
        }

        private void ClearCache()
        {
            cacheHandler.Remove(GetCacheKey(null));
            foreach (var culture in cachedCultures)
            {
                cacheHandler.Remove(GetCacheKey(culture));
            }
        }
    }
}
