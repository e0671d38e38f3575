/*
 * Reads follower log rows from the read-only repository, either for one user within an optional
 * date range or for every user on one date.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using MySql.Data.MySqlClient;
using PetaPoco;
using PetaPoco.Business;
using Sony.Norraro.Core.SpotifyWeekly;
using Sony.Norraro.Database;

namespace Sony.Norraro.Core.SpotifyUserFollowers
{
    public class SpotifyUserFollowersManager
    {
        public async Task<List<SpotifyUserFollowerStat>> GetFollowerDataAsync(string spotifyUsername, DateTime? startDate, DateTime? endDate)
        {
            // A null start or end date makes its condition true and leaves that side unbounded;
            // given bounds are inclusive.
            var sql = Sql.Builder.Append("WHERE UserId = @0 AND (@1 IS NULL OR Date >= @1) AND (@2 IS NULL OR Date <= @2)", spotifyUsername, startDate, endDate);
            return PetaPocoRepository.ReadOnlyInstance.Fetch<SpotifyUserFollowerStat>(sql);
        }

        public async Task<List<SpotifyUserFollowerStat>> GetFollowerDataAsync(DateTime date)
        {
            var sql = Sql.Builder.Append("WHERE Date = @0", date);
            return PetaPocoRepository.ReadOnlyInstance.Fetch<SpotifyUserFollowerStat>(sql);
        }
    }
}
