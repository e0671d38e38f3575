/*
 * Answers artist autocomplete queries by first checking a distributed cache keyed on the search
 * text. On a miss, it reads artists whose name or alias starts with the term from a read-only
 * MySQL connection, ranked by familiarity. The result is cached for an hour so repeated prefixes
 * skip the database.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;
using MySql.Data.MySqlClient;
using NLog;
using Sony.Norraro.Database;
using Sony.Norraro.DistributedCaching;

namespace Sony.Norraro.PlaylistGeneration.Autocomplete
{
    public class DbArtistAutocompleteFactory : IAutocompleteFactory
    {
        private readonly DistributedCacheHandler _cacheHandler;

        public DbArtistAutocompleteFactory(DistributedCacheHandler distributedCacheHandler)
        {
            _cacheHandler = distributedCacheHandler;
        }

        /// <summary>
        /// Performs an autocomplete search for artists with a specific name.
        /// </summary>
        /// <param name="search">A search term.</param>
        /// <param name="count">The number of artists to return.</param>
        /// <returns></returns>
        public async Task<List<ArtistAutocompleteResult>> SearchArtistsAsync(string search, int count)
        {
            // The key combines the class name, a version tag and the raw search text, so each
            // distinct term gets its own entry.
            var cacheKey = $"{nameof(DbArtistAutocompleteFactory)}-1.0:{search}";

            var artists = _cacheHandler.Get(cacheKey) as List<ArtistAutocompleteResult>;

            // An empty list is not null, so a search with no matches is also cached and served
            // without re-querying.
            if (artists == null)
            {
                artists = await SearchArtistsInternalAsync(search, count);
                _cacheHandler.Put(cacheKey, artists, DateTime.Now.AddHours(1));
            }

            return artists;
        }

        private async Task<List<ArtistAutocompleteResult>> SearchArtistsInternalAsync(string search, int count)
        {
            var artists = new List<ArtistAutocompleteResult>();

            using (var conn = await DatabaseHandler.GetOpenReadOnlyConnectionAsync())
            {
                var sqlCommand = new MySqlCommand("SELECT strArtistName, dblFamiliarity FROM tblAutocompleteArtistsEchoNest WHERE strArtistName LIKE @strSearch OR strAlias LIKE @strSearch ORDER BY dblFamiliarity DESC LIMIT @count", conn);

                // Appending "%" turns LIKE into a prefix match, so "beat" matches "Beatles"; the
                // same parameter is used for both name and alias.
                sqlCommand.Parameters.AddWithValue("@strSearch", search + "%");
                sqlCommand.Parameters.AddWithValue("@count", count);

                using (var reader = await sqlCommand.ExecuteReaderAsync())
                {
                    // Rows arrive sorted by familiarity descending and capped at count, so list
                    // order is ranking order.
                    while (await reader.ReadAsync())
                    {
                        artists.Add(new ArtistAutocompleteResult()
                        {
                            Name = reader.GetString(0),
                            Score = reader.GetDouble(1)
                        });
                    }
                }
            }

            return artists;
        }

    }
}
