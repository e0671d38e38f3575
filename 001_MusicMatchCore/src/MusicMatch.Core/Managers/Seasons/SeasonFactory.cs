/*
 * Reads and writes Season rows through the shared PetaPoco repository singleton with no caching of
 * its own; SeasonManager calls it and handles cache invalidation around each call.
 */
using PetaPoco.Business;
using Sony.Norraro.Contracts.Entities;
using System.Collections.Generic;
using System.Linq;

namespace Sony.Norraro.Core.Seasons
{
    public class SeasonFactory
    {

        internal List<Season> GetSeasons(Application application)
        {
            return PetaPocoRepository.Instance.Fetch<Season>("WHERE applicationId=@0", application.ID);
        }

        internal Season AddSeason(Season season)
        {
            int id = PetaPocoRepository.Instance.Insert(season);
            // The key returned by Insert is copied onto the passed season, so the caller gets back
            // the same object with its Id set.
            season.Id = id;
            return season;
        }

        internal void UpdateSeason(Season season)
        {
            PetaPocoRepository.Instance.Update(season);
        }

        internal void DeleteSeason(Season season)
        {
            PetaPocoRepository.Instance.Delete(season);
        }
        
        /// <summary>
        /// This GetSeasons overload looks up a single season by key, and SingleOrDefault yields
        /// null when no row has that id.
        /// </summary>
        internal Season GetSeasons(int id)
        {
            return PetaPocoRepository.Instance.SingleOrDefault<Season>(id);
        }
    }
}
