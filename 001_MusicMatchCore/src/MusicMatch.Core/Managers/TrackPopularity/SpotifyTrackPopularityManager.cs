/*
 * Reads and writes the daily Spotify track popularity log. It bulk-inserts values, prunes rows
 * older than eight days, and queries by track URI, by top list for a day, and by the tracks whose
 * popularity varied most. Reads use the repository's read-only instance, while writes use the main
 * instance.
 */
using PetaPoco.Business;
using Sony.Norraro.Contracts.Entities;
using Sony.Norraro.SpotifyWebAPI;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Sony.Norraro.Core.TrackPopularity
{
    public class SpotifyTrackPopularityManager
    {

        public async Task<List<SpotifyTrackPopularityLogValue>> GetPopularityLogAsync(SpotifyLink track)
        {
            // Although these methods are async, the ones that call Fetch or Delete contain no
            // await, so they run synchronously and return an already completed task.
            return PetaPocoRepository.ReadOnlyInstance.Fetch<SpotifyTrackPopularityLogValue>("WHERE strSpotifyUri=@0", track.Uri);
        }

        public async Task AddPopularityLogValuesAsync(List<SpotifyTrackPopularityLogValue> values)
        {
            await PetaPocoRepository.Instance.Db.BulkInsertAsync(values);
        }

        public async Task ClearOldPopularityLogValuesAsync()
        {
            // Example: when run on the 10th, the cutoff is midnight on the 2nd, so rows dated the
            // 2nd or later are kept and earlier rows are deleted.
            PetaPocoRepository.Instance.Delete<SpotifyTrackPopularityLogValue>("WHERE datDay<@0", DateTime.Today.AddDays(-8));
        }

        public async Task<List<SpotifyTrackPopularityLogValue>> GetTopListAsync(DateTime day, int top)
        {
            // day.Date drops the time of day so the value compares against the stored day, and
            // LIMIT caps the result at top rows.
            return PetaPocoRepository.ReadOnlyInstance.Fetch<SpotifyTrackPopularityLogValue>("WHERE datDay=@0 ORDER BY intPopularity DESC LIMIT @1", day.Date, top);
        }

        public async Task<List<SpotifyTrackPopularityLogValue>> GetTopListMostChangingAsync(int top)
        {
            // Groups every stored row by URI and ranks the tracks by the spread between their
            // highest and lowest popularity over the retained days.
            return PetaPocoRepository.ReadOnlyInstance.Fetch<SpotifyTrackPopularityLogValue>("GROUP BY strSpotifyUri ORDER BY Max(intPopularity) - Min(intPopularity) DESC LIMIT @0", top);
        }
    }
}
