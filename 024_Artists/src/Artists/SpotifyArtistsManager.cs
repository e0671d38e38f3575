/*
 * Reads Spotify artist data. All artist rows come through the read-only PetaPoco repository, and
 * ids of artists meeting a follower threshold come from a parameterised MySQL query.
 */
using MySql.Data.MySqlClient;
using PetaPoco.Business;
using Sony.Norraro.Database;
using Sony.Norraro.Spotify.Artists.Data;
using Sony.Norraro.Utility.Extensions;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Data.Common;

namespace Sony.Norraro.Spotify.Artists
{
    public class SpotifyArtistManager
    {
        public List<SpotifyArtist> GetArtists()
        {
            // With no SQL given, PetaPoco builds the select from the mapped table and returns
            // every row.
            return PetaPocoRepository.ReadOnlyInstance.Fetch<SpotifyArtist>();
        }

        public async Task<List<string>> GetArtistIdsWithMinimumFollowerCountAsync(int followersThreshold)
        {
            List<string> artistIds = new List<string>();
            using (MySqlConnection conn = await DatabaseHandler.GetOpenReadOnlyConnectionAsync())
            {
                // The threshold is inclusive, so with 1000 an artist with exactly 1000 followers
                // is returned.
                using (MySqlCommand cmd = new MySqlCommand("SELECT ArtistId FROM tblSpotifyArtistFollowers WHERE Followers >= @followersThreshold;", conn))
                {
                    cmd.Parameters.AddWithValue("@followersThreshold", followersThreshold);
                    using (DbDataReader reader = await cmd.ExecuteReaderAsync())
                    {
                        while (await reader.ReadAsync())
                        {
                            artistIds.Add(reader.GetString("ArtistId"));
                        }
                    }
                }
            }

            // When no artist reaches the threshold, the list is empty rather than null.
            return artistIds;
        }
    }
}
