/*
 * Describes the operations for looking up, saving, deleting and caching Application records, most
 * of them keyed by a country code. Country codes are sorted into Latin and Central American and
 * Caribbean groups, and the matching market application can be picked from a supplied collection.
 * GetApplicationByCountry's optional flags let callers choose whether to fall back and whether to
 * consider only active applications. Separate fallback getters exist for regular and workout
 * applications.
 */
using System.Collections.Generic;
using Sony.Norraro.Contracts.Entities;

namespace Sony.Norraro.Contracts.Abstractions
{
    public interface IApplicationInstanceManager
    {
        bool IsLatinCountry(string countryCode);
        bool IsCentralAmericanAndCaribbeanCountry(string countryCode);
        List<string> GetApplicationRegions(string countryCode);
        void DeleteApplication(Application app);
        Application GetApplication(int id);
        /// <summary>
        /// Both flags default to true, so a bare call asks for a fallback and an active-only
        /// lookup; pass false to turn off either one.
        /// </summary>
        Application GetApplicationByCountry(string countryCode, bool fallback = true, bool onlyActive = true);
        Application GetLatinMarket(IEnumerable<Application> apps);
        Application GetCentralAmericaMarket(IEnumerable<Application> apps);
        Application GetRegularApplicationByCountrySpecialFallback(string countryCode);
        Application GetWorkoutApplicationByCountrySpecialFallback(string countryCode);
        List<Application> GetApplications();
        void ClearApplicationsCache();
        Application GetFallbackApplication();
        Application GetGlobalPushApplication();
        Application SaveApplication(Application app);
        Application GetWorkoutFallbackApplication();
        IList<string> GetCentralAmericanAndCaribbeanCountryCodes();
        IList<string> GetLatinCountryCodes();
    }
}
