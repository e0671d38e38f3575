/*
 * Serves Season records through a read-through distributed cache in front of SeasonFactory, and
 * tracks an application's active season as an integer setting. Reads check the cache first, and on
 * a miss they load from the factory and store the result. Writes go to the factory first and then
 * remove the affected cache entries, so the next read reloads from the database. Two key families
 * exist: one entry per season id and one list per application id.
 */
using Sony.Norraro.Contracts.Entities;
using System;
using System.Collections.Generic;
using Sony.Norraro.DistributedCaching;
using Sony.Norraro.Core.Settings;

namespace Sony.Norraro.Core.Seasons
{
    public class SeasonManager
    {
		#region Constructors
		private readonly SeasonFactory _seasonFactory;
		private readonly SettingsManager _settingsManager;
		private readonly DistributedCacheHandler _cacheHandler;

	    public SeasonManager(SeasonFactory seasonFactory, SettingsManager settingsManager, DistributedCacheHandler cacheHandler)
	    {
		    _seasonFactory = seasonFactory;
		    _settingsManager = settingsManager;
		    _cacheHandler = cacheHandler;
	    }
        #endregion

        #region SeasonGet
        /// <summary>
        /// get single season.
        /// </summary>
        /// <param name="id">season id.</param>
        /// <returns>season.</returns>
        public Season GetSeason(int id)
        {
            string cacheKey = GetSingleSeasonCacheKey(id);

            Season season = _cacheHandler.Get(cacheKey) as Season;

            // A miss, or a cached object of another type, reads through to the factory and caches
            // whatever comes back, including null when no row exists.
            if (season == null)
            {
                season = _seasonFactory.GetSeasons(id);
                _cacheHandler.Put(cacheKey, season);
            }

            return season;
        }

        /// <summary>
        /// get all seasons.
        /// </summary>
        /// <param name="application">application that season is for.</param>
        /// <returns>seasons for application.</returns>
        public List<Season> GetSeasons(Application application)
        {
            string cacheKey = GetSeasonsCacheKey(application);
            
            List<Season> seasons = _cacheHandler.Get(cacheKey) as List<Season>;

            if (seasons == null)
            {
                seasons = _seasonFactory.GetSeasons(application);
                _cacheHandler.Put(cacheKey, seasons);
            }

            return seasons;
        }
        #endregion

        #region SeasonMutate
        /// <summary>
        /// add season.
        /// </summary>
        /// <param name="season">season.</param>
        /// <returns>season.</returns>
        public Season AddSeason(Season season)
        {
            season = _seasonFactory.AddSeason(season);
            // Only the application's list entry is removed here, because the season has just been
            // inserted.
            ClearCache(season.ApplicationId);
            return season;
        }
        /// <summary>
        /// update season.
        /// </summary>
        /// <param name="season">season.</param>
        public void UpdateSeason(Season season)
        {
            _seasonFactory.UpdateSeason(season);
            // Both the application's list and the season's own entry are removed, because either
            // could still hold the old values.
            ClearCache(season.ApplicationId);
            ClearCache(season);
        }
        /// <summary>
        /// delete season.
        /// </summary>
        /// <param name="season">season.</param>
        public void DeleteSeason(Season season)
        {
            _seasonFactory.DeleteSeason(season);
            ClearCache(season.ApplicationId);
            ClearCache(season);
        }
        #endregion

        #region CachingHelpers
        private void ClearCache(int applicationId)
        {
            // A temporary Application carrying only the id is enough, because the key builder
            // reads nothing but ID.
            string seasonsCacheKey = GetSeasonsCacheKey(new Application() { ID = applicationId });
            _cacheHandler.Remove(seasonsCacheKey);
        }

        private void ClearCache(Season season)
        {
            string singleSeasonCacheKey = GetSingleSeasonCacheKey(season.Id);
            _cacheHandler.Remove(singleSeasonCacheKey);
        }

        private string GetSingleSeasonCacheKey(int id)
        {
            // Example: id 12 gives "Season-Single-1.1:", then the full name of the Season type,
            // then ":4:12"; the 4 is a fixed value written into every key.
            return $"Season-Single-1.1:{typeof(Season)}:{4}:{id}";
        }

        private string GetSeasonsCacheKey(Application application)
        {
            return $"Seasons-1.1:{typeof(Season)}:{4}:{application.ID}";
        }
        #endregion

        #region ActiveSeasonHelpers
        public Season GetActiveSeason(Application application)
        {
            int activeSeason = _settingsManager.GetIntSetting("ActiveSeason",application);
            // A setting value of 0 returns null without a lookup; any other value goes through
            // GetSeason, so it uses the cache as well.
            if (activeSeason != 0)
            {
                return GetSeason(activeSeason);
            }
            return null;
        }

        public void SetActiveSeason(Application application, Season season)
        {
            // Only the season's id is stored, so season must not be null, and it should already be
            // saved so that its Id is set.
            _settingsManager.SetIntSetting("ActiveSeason", season.Id, application);
        }
        #endregion
    }
}
