/*
 * Reads Spotify artist monthly listener log entries for one day and saves a single artist's count
 * and delta with an insert-or-update.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using MySql.Data.MySqlClient;
using PetaPoco.Business;
using Sony.Norraro.Database;
using Sony.Norraro.Tasks.Tasks.Spotify;

namespace Sony.Norraro.Spotify.Artists
{
    public class SpotifyArtistMonthlyListenerManager
    {
        /// <summary>
        /// The time of day is dropped, so any time on a given day returns that day's entries.
        /// </summary>
        public List<SpotifyArtistMonthlyListenerLogEntry> GetEntries(DateTime date)
        {
            return PetaPocoRepository.ReadOnlyInstance.Fetch<SpotifyArtistMonthlyListenerLogEntry>("WHERE Date = @0", date.Date);
        }

        public async Task SaveMonthlyListenersAsync(string artistId, DateTime date, long monthlyListeners, long monthlyListenersDelta)
        {
            // On a duplicate key, the row's MonthlyListeners and MonthlyListenersDelta are
            // overwritten with the new values, so saving again replaces the row rather than
            // failing. The date is stored without its time part.
            using (var conn = await DatabaseHandler.GetOpenConnectionAsync())
            using (var cmd = new MySqlCommand(@"INSERT INTO tblSpotifyArtistMonthlyListenerLog (ArtistId, Date, MonthlyListeners, MonthlyListenersDelta) VALUES (@artistId, @date, @monthlyListeners, @monthlyListenersDelta)
                ON DUPLICATE KEY UPDATE MonthlyListeners = VALUES(MonthlyListeners), MonthlyListenersDelta = VALUES(MonthlyListenersDelta)", conn))
            {
                cmd.Parameters.AddWithValue("@artistId", artistId);
                cmd.Parameters.AddWithValue("@date", date.Date);
                cmd.Parameters.AddWithValue("@monthlyListeners", monthlyListeners);
                cmd.Parameters.AddWithValue("@monthlyListenersDelta", monthlyListenersDelta);
                await cmd.ExecuteNonQueryAsync();
            }
        }
    }
}
