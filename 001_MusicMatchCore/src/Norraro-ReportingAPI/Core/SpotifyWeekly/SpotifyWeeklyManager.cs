/*
 * Finds weekly top-playlist rows whose PlaylistId is still null and runs a caller-built SQL
 * statement to set those ids.
 */
using System.Threading.Tasks;
using MySql.Data.MySqlClient;
using PetaPoco.Business;
using System.Collections.Generic;
using Sony.Norraro.Database;
using Sony.Norraro.ErrorLogging;

namespace Sony.Norraro.Core.SpotifyWeekly
{
    public class SpotifyWeeklyManager
    {
        public List<SpotifyTopPlaylist> GetSpotifyPlaylistsWithNullId()
        {
            return PetaPocoRepository.Instance.Fetch<SpotifyTopPlaylist>("WHERE PlaylistId IS NULL");
        }

        /// <summary>
        /// The statement text is executed as given on a writable connection, with no parameters
        /// added here.
        /// </summary>
        public async Task SetSpotifyPlaylistsId(string cmd)
        {
            using (var conn = await DatabaseHandler.GetOpenConnectionAsync())
            {
                var command = new MySqlCommand(cmd, conn);

                await command.ExecuteNonQueryAsync();
            }
        }
    }
}
