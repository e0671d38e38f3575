/*
 * Serves Application lookups from a distributed cache, filling it from ApplicationFactory on a
 * miss, and picks which application serves a country code through a chain of fallbacks. Every
 * lookup starts from GetApplications, which holds all rows and is filtered in memory. Regular and
 * workout markets resolve separately: exact match first, then the Central American and Caribbean
 * group, then the Latin group, then the application flagged as fallback. Saves and deletes go
 * through the factory, clear the cached list and stamp last-modified dates for the application and
 * for the global entry.
 */
namespace Sony.Norraro.Applications
{
    using System;
    using System.Linq;
    using System.Collections.Generic;
    using PetaPoco;
    using Sony.Norraro.Contracts.Entities;
    using Sony.Norraro.Contracts.Abstractions;
    using Sony.Norraro.DistributedCaching;
    using Core.LastModified;
    using Core;

    public class ApplicationInstanceManager : IApplicationInstanceManager
    {
        private readonly ApplicationFactory _applicationFactory;
        private readonly DistributedCacheHandler _distributedCacheHandler;
        private readonly LastModifiedManager _lastModifiedManager;

        /// <summary>
        /// Codes compare case-insensitively; cr, pa, sv, gt, hn, ni and do are in both lists, so
        /// for them the CA&amp;C application is tried before the Latin one.
        /// </summary>
        private static readonly IList<string> CacCountryCodes = new[] { "cr", "pa", "sv", "gt", "hn", "ni", "do" };
        private static readonly IList<string> LatinCountryCodes = new[] { "ar", "bo", "cl", "cr", "co", "ec", "sv", "gt", "hn", "mx", "ni", "pa", "py", "pe", "do", "uy" };

        private const string CacheKey = "Applications:2.0";
        private const string ApplicationRegionsCacheKey = "ApplicationRegions:2.0";

        public ApplicationInstanceManager(ApplicationFactory applicationFactory,
            DistributedCacheHandler distributedCacheHandler,
            LastModifiedManager lastModifiedManager)
        {
            _applicationFactory = applicationFactory;
            _distributedCacheHandler = distributedCacheHandler;
            _lastModifiedManager = lastModifiedManager;
        }

        public Application GetApplication(int id)
        {
            return GetApplications().FirstOrDefault(a => a.ID == id);
        }

        public List<Application> GetApplications()
        {
            // A missing key and a cached value of another type both count as a miss, which reloads
            // every row and stores the list under the same key.
            var apps = _distributedCacheHandler.Get(CacheKey) as List<Application>;
            if (apps == null)
            {
                apps = _applicationFactory.GetApplications();
                _distributedCacheHandler.Put(CacheKey, apps);
            }

            return apps;
        }

        public void ClearApplicationsCache()
        {
            _distributedCacheHandler.Remove(CacheKey);
        }

        public Application GetFallbackApplication()
        {
            // Returns the first match in loaded order, or null when no non-workout application is
            // flagged as fallback.
            return GetApplications().FirstOrDefault(a => a.FallbackApplication && !a.WorkoutMarket);
        }

        public Application GetWorkoutFallbackApplication()
        {
            return GetApplications().FirstOrDefault(a => a.FallbackApplication && a.WorkoutMarket);
        }

        public Application GetGlobalPushApplication()
        {
            return GetApplications().FirstOrDefault(a => a.GlobalPushApplication);
        }

        public Application GetApplicationByCountry(string countryCode, bool fallback = true, bool onlyActive = true)
        {
            // SpotifyRegionCode must be non-null on every application, because Equals is called on
            // it. This lookup does not filter out workout markets.
            var apps = GetApplications().Where(a => a.SpotifyRegionCode.Equals(countryCode, StringComparison.InvariantCultureIgnoreCase));

            if (onlyActive)
            {
                apps = apps.Where(a => a.Active);
            }

            var app = apps.FirstOrDefault();

            if (app != null)
            {
                return app;
            }

            // Example: if the only MX application is inactive and onlyActive is true, nothing
            // matches, and with fallback true the regular fallback application is returned.
            if (fallback)
            {
                return GetFallbackApplication();
            }

            return null;
        }

        public Application GetRegularApplicationByCountrySpecialFallback(string countryCode)
        {
            var applicationsRegular = GetApplications().Where(a => a.WorkoutMarket == false).ToList();

            var app = applicationsRegular.FirstOrDefault(a => a.SpotifyRegionCode.Equals(countryCode, StringComparison.InvariantCultureIgnoreCase));

            // An existing but inactive MX application is redirected to the ES lookup before the
            // group checks, so it never reaches the Latin group. That lookup can also return a
            // workout application or the regular fallback. If no MX row exists at all, MX
            // continues to the Latin group.
            if (app != null && app.SpotifyRegionCode.Equals("MX", StringComparison.InvariantCultureIgnoreCase) && !app.Active)
            {
                return GetApplicationByCountry("ES");
            }

            if (app != null && app.Active)
            {
                return app;
            }

            //Fallback CAC
            if (IsCentralAmericanAndCaribbeanCountry(countryCode))
            {
                var cacApp = applicationsRegular.FirstOrDefault(a => a.SpotifyRegionCode.Equals("CA&C", StringComparison.InvariantCultureIgnoreCase));
                if (cacApp != null && cacApp.Active)
                {
                    return cacApp;
                }
            }

            //Fallback latin
            if (IsLatinCountry(countryCode))
            {
                var latinApp = applicationsRegular.FirstOrDefault(a => a.SpotifyRegionCode.Equals("Latin", StringComparison.InvariantCultureIgnoreCase));
                if (latinApp != null && latinApp.Active)
                {
                    return latinApp;
                }
            }

            return GetFallbackApplication();
        }

        public bool IsCentralAmericanAndCaribbeanCountry(string countryCode)
        {
            return GetCentralAmericanAndCaribbeanCountryCodes().Contains(countryCode, StringComparer.InvariantCultureIgnoreCase);
        }

        public IList<string> GetCentralAmericanAndCaribbeanCountryCodes()
        {
            return CacCountryCodes;
        }

        public Application GetWorkoutApplicationByCountrySpecialFallback(string countryCode)
        {
            var applicationsWorkout = GetApplications().Where(a => a.WorkoutMarket == true).ToList();

            // Unlike the regular path, the active check is part of the match, so an inactive
            // country application simply falls through, and there is no MX redirect.
            var app = applicationsWorkout.FirstOrDefault(a => a.Active && a.SpotifyRegionCode.Equals(countryCode, StringComparison.InvariantCultureIgnoreCase));
            if (app != null)
            {
                return app;
            }

            //Fallback CAC
            if (IsCentralAmericanAndCaribbeanCountry(countryCode))
            {
                var cacApp = GetCentralAmericaMarket(applicationsWorkout);
                if (cacApp != null && cacApp.Active)
                {
                    return cacApp;
                }
            }

            //Fallback latin
            if (IsLatinCountry(countryCode))
            {
                var latinApp = GetLatinMarket(applicationsWorkout);
                if (latinApp != null && latinApp.Active)
                {
                    return latinApp;
                }
            }

            return GetWorkoutFallbackApplication();
        }

        public Application GetCentralAmericaMarket(IEnumerable<Application> apps)
        {
            // The case-insensitive match means ca&c here finds the same application as CA&C in the
            // regular path.
            return apps.FirstOrDefault(a => a.SpotifyRegionCode.Equals("ca&c", StringComparison.InvariantCultureIgnoreCase));
        }

        public Application GetLatinMarket(IEnumerable<Application> apps)
        {
            return apps.FirstOrDefault(a => a.SpotifyRegionCode.Equals("latin", StringComparison.InvariantCultureIgnoreCase));
        }

        public bool IsLatinCountry(string countryCode)
        {
            return GetLatinCountryCodes().Contains(countryCode, StringComparer.InvariantCultureIgnoreCase);
        }

        public IList<string> GetLatinCountryCodes()
        {
            return LatinCountryCodes;
        }

        public Application SaveApplication(Application app)
        {
            //insertar o actualizar
            if (app.ID == 0)
            {
                app = _applicationFactory.InsertApplication(app);
            }
            else
            {
                _applicationFactory.UpdateApplication(app);
            }

            //limpiar cache
            ClearApplicationsCache();

            //establecer last modify
            _lastModifiedManager.SetLastModifyDate(app, Sony.Norraro.Contracts.Definitions.EntityType.Application);
            
            //forzamos la fecha de actualización del GLOBAL
            _lastModifiedManager.SetLastModifyDate(null, Sony.Norraro.Contracts.Definitions.EntityType.Application);

            return app;
        }

        public void DeleteApplication(Application app)
        {
            // Dates are stamped before the row is removed, and the cache is cleared last so that
            // the next read reloads the list without the deleted row.
            _lastModifiedManager.SetLastModifyDate(app, Sony.Norraro.Contracts.Definitions.EntityType.Application);

            //forzamos la fecha de actualización del GLOBAL
            _lastModifiedManager.SetLastModifyDate(null, Sony.Norraro.Contracts.Definitions.EntityType.Application);

            _applicationFactory.RemoveApplication(app);

            ClearApplicationsCache();
        }

        private List<string> GetCompoundApplicationMarkets(Application app)
        {
            // Each application's region list is cached under its own key, for example
            // ApplicationRegions:2.0:12 for ID 12. ClearApplicationsCache does not remove these
            // keys.
            var cacheKey = $"{ApplicationRegionsCacheKey}:{app.ID}";
            var markets = _distributedCacheHandler.Get(cacheKey) as List<string>;
            if (markets == null)
            {
                markets = _applicationFactory.GetApplicationMarkets(app);
                _distributedCacheHandler.Put(cacheKey, markets);
            }

            return markets;
        }

        private List<string> GetApplicationRegions(Application app)
        {
            var regions = GetCompoundApplicationMarkets(app);

            // An application with no market rows stands for its own region code alone. The empty
            // list is still cached, so this default is rebuilt on each call.
            if (regions == null || !regions.Any())
            {
                regions = new List<string>
                {
                    app.SpotifyRegionCode
                };
            }

            return regions;
        }

        public List<string> GetApplicationRegions(string spotifyCountryCode)
        {
            var regions = new List<string>();

            // Inactive applications still count here and there is no fallback, so a code with no
            // application yields only itself; for example, xx gives a list holding xx.
            var app = GetApplicationByCountry(spotifyCountryCode, false, false);

            if (app != null)
            {
                regions = GetApplicationRegions(app);
            } else
            {
                regions.Add(spotifyCountryCode);
            }

            return regions;
        }
    }
}
