/*
 * Serves an admin search backend from two stores: MySQL holds music-service users and a per-admin
 * search history, and an Elasticsearch index holds two kinds of playlist documents. User search
 * cleans the term, runs a boolean full-text match and maps each row to a BuzzUser. The history
 * methods insert rows and read them back grouped by result URI, with a total for paging. The
 * playlist methods share one lazily built Elasticsearch client bound to a single index:
 * SetupIndexAndMappingAsync rebuilds that index first, the Index and Remove methods write
 * documents in bulk, and the Search methods rank name matches by popularity.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using MySql.Data.MySqlClient;
using Nest;
using Sony.Norraro.AdminSearch.Models;
using Sony.Norraro.Contracts.Definitions;
using Sony.Norraro.Contracts.Entities;
using Sony.Norraro.Contracts.Entities.Buzz;
using Sony.Norraro.Database;
using Sony.Norraro.Utility.Extensions;

namespace Sony.Norraro.AdminSearch
{
    /// <summary>
    /// Holds only the Elasticsearch endpoint, the index name and the cached client; every MySQL
    /// call opens and disposes its own connection through DatabaseHandler.
    /// </summary>
    public class AdminSearchManager
    {
        /// <summary>
        /// Builds the client on first access and returns the same instance afterwards, so the
        /// endpoint and index name in use are those read at that moment. DefaultIndex makes every
        /// bulk and search call below target _elasticIndexName without naming it.
        /// </summary>
        private ElasticClient ElasticClient
        {
            get
            {
                if (_elasticClient == null)
                {
                    var settings = new ConnectionSettings(
                            new Uri(_elasticEndpointUrl))
                        .DefaultIndex(_elasticIndexName);
                    _elasticClient = new ElasticClient(settings);
                }

                return _elasticClient;
            }
        }

        private readonly string _elasticEndpointUrl;
        private readonly string _elasticIndexName;

        /// <summary>
        /// Name under which SetupIndexAndMappingAsync registers the custom analyzer and under which
        /// both Search methods request it, so both sides must use this constant.
        /// </summary>
        public const string AsciifoldingAnalyzerName = "asciifoldingAnalyzer";
        private ElasticClient _elasticClient;

        /// <summary>
        /// Only stores the settings; no Elasticsearch connection is made until ElasticClient is
        /// first read.
        /// </summary>
        public AdminSearchManager(string elasticEndpointUrl, string elasticIndexName)
        {
            _elasticEndpointUrl = elasticEndpointUrl;
            _elasticIndexName = elasticIndexName;
        }

        /// <summary>
        /// Returns at most amount users whose DisplayName or Username matches the term,
        /// most-subscribed first, optionally restricted to one music service.
        /// </summary>
        public async Task<List<BuzzUser>> SearchBuzzUsersAsync(string searchTerm, MusicService? musicService = null, int amount = 100)
        {
            List<BuzzUser> buzzUsers = new List<BuzzUser>();
            using (var conn = await DatabaseHandler.GetOpenReadOnlyConnectionAsync())
            {
                // Removes characters listed in SanitizeSearchTerm before the term is passed to
                // boolean mode, for example 'Foo (bar)' becomes 'Foo bar'.
                searchTerm = SanitizeSearchTerm(searchTerm);

                // MATCH ... AGAINST needs a FULLTEXT index over DisplayName and Username; the IS
                // NULL branch turns the service filter off when the parameter arrives as NULL.
                var q = new MySqlCommand("SELECT id, Username, DisplayName, CategoryId, MusicServiceId, CountryCode, ImportPlaylists, subscribers, playlistSubscribers, error, Image " +
                    "FROM BuzzUser " +
                    "WHERE (@musicService IS NULL OR MusicServiceId=@musicService) " +
                    "AND Match(DisplayName, Username) AGAINST (@searchTerm IN BOOLEAN MODE) " +
                    "ORDER BY subscribers DESC LIMIT @amount", conn);
                q.Parameters.AddWithValue("@musicService", musicService);
                // The appended asterisk makes the last word a prefix match, so 'Foo bar' is sent
                // as 'Foo bar*' and can also match 'bartender'.
                q.Parameters.AddWithValue("@searchTerm", searchTerm + "*");
                q.Parameters.AddWithValue("@amount", amount);
                // Each row becomes one BuzzUser; the reader and connection are disposed before the
                // list returns, which is empty when nothing matched.
                using (var reader = await q.ExecuteReaderAsync())
                {
                    while (await reader.ReadAsync())
                    {
                        buzzUsers.Add(
                            new BuzzUser
                            {
                                ID = reader.GetInt32("Id"),
                                Username = reader.GetString("username"),
                                DisplayName = reader.GetString("DisplayName"),
                                BuzzCategoryId = reader.GetIntOrDefault("CategoryId"),
                                MusicServiceId = reader.GetInt32("MusicServiceId"),
                                CountryCode = reader.GetString("CountryCode"),
                                ImportPlaylists = reader.GetBoolean("ImportPlaylists"),
                                Subscribers = reader.GetIntOrDefault("Subscribers"),
                                PlaylistSubscribers = reader.GetLongOrDefault("PlaylistSubscribers"),
                                Error = reader.GetBoolean("Error"),
                                Image = reader.GetString("Image")
                            });
                    }
                }
            }

            return buzzUsers;
        }

        /// <summary>
        /// Deletes each listed string wherever it occurs, then trims the ends; the order of removal
        /// does not change the result because no entry is built from another.
        /// </summary>
        private string SanitizeSearchTerm(string searchTerm)
        {
            var characters = new string[] { "+", "-", "<", ">", "(", ")", "[", "]", "{ ", "}", "~", "* ", "\"", "\\" };

            foreach (var character in characters)
            {
                searchTerm = searchTerm.Replace(character, string.Empty);
            }
            return searchTerm.Trim();
        }

        /// <summary>
        /// Records one opened result for an admin on the read-write connection, while the read
        /// methods use the read-only one.
        /// </summary>
        public async Task AddSearchHistoryItemAsync(string userId, string source, string searchResultUri, SearchHistoryItemType searchResultType, string searchTerm = null)
        {
            using (var conn = await DatabaseHandler.GetOpenConnectionAsync())
            {
                var q = conn.CreateCommand();
                q.CommandText = "INSERT INTO tblAdminSearchHistory " +
                    "(AdminUserId, SearchResultUri, SearchTerm, SearchResultType, Source) " +
                    "VALUES (@userId, @resultUri, @searchTerm, @resultType, @source)";
                q.Parameters.AddWithValue("@userId", userId);
                q.Parameters.AddWithValue("@resultUri", searchResultUri);
                q.Parameters.AddWithValue("@searchTerm", searchTerm);
                // The enum is stored as its integer value and cast back in
                // GetSearchHistoryItemsAsync, so changing the numbers behind SearchHistoryItemType
                // would change the meaning of stored rows.
                q.Parameters.AddWithValue("@resultType", (int)searchResultType);
                q.Parameters.AddWithValue("@source", source);
                await q.ExecuteNonQueryAsync();
            }
        }

        /// <summary>
        /// Returns one page of an admin's distinct visited results for a source, newest first, plus
        /// the total number of distinct results so callers can page.
        /// </summary>
        public async Task<PaginatedContent<SearchHistoryItem>> GetSearchHistoryItemsAsync(
            string userId, string source, int limit = 25, int offset = 0)
        {
            var searchHistoryItems = new List<SearchHistoryItem>();
            using (var conn = await DatabaseHandler.GetOpenReadOnlyConnectionAsync())
            {
                var q = conn.CreateCommand();
                // GROUP BY collapses repeated visits to the same URI into one row dated by its
                // latest Timestamp. SQL_CALC_FOUND_ROWS makes the server remember how many grouped
                // rows matched before LIMIT was applied.
                q.CommandText = "SELECT SQL_CALC_FOUND_ROWS AdminUserId, SearchResultUri, Max(Timestamp) as timestamp, SearchTerm, SearchResultType FROM tblAdminSearchHistory " +
                    "WHERE AdminUserId = @userId AND Source = @source GROUP BY AdminUserId, SearchResultUri ORDER BY Max(Timestamp) DESC LIMIT @offset, @limit";
                q.Parameters.AddWithValue("@userId", userId);
                q.Parameters.AddWithValue("@source", source);
                q.Parameters.AddWithValue("@limit", limit);
                // LIMIT takes the offset first and the count second: offset 25 with limit 25
                // returns the 26th to 50th grouped rows.
                q.Parameters.AddWithValue("@offset", offset);
                var reader = await q.ExecuteReaderAsync();
                while (await reader.ReadAsync())
                {
                    searchHistoryItems.Add(
                        new SearchHistoryItem
                        {
                            UserId = reader.GetString("AdminUserId"),
                            Timestamp = reader.GetUtcDateTime("Timestamp"),
                            SearchResultUri = reader.GetString("SearchResultUri"),
                            SearchTerm = reader.GetString("SearchTerm"),
                            SearchResultType = (SearchHistoryItemType)reader.GetInt32("SearchResultType"),
                        });
                }
                // The reader has to be closed before the next command runs, since a MySQL
                // connection allows only one open reader at a time.
                reader.Close();

                // FOUND_ROWS() must run on this same connection right after the SELECT to report
                // its count; with 60 distinct URIs, offset 50 and limit 25, Items holds 10 entries
                // and Total is 60.
                var f = (DbCommand)conn.CreateCommand();
                f.CommandText = "Select FOUND_ROWS()";
                // The server returns the count as a 64-bit integer, hence the cast to long before
                // it is narrowed to int for Pagination.
                var total = (long)await f.ExecuteScalarAsync();

                return new PaginatedContent<SearchHistoryItem>
                {
                    Items = searchHistoryItems,
                    Pagination = new Pagination
                    {
                        Limit = limit,
                        Offset = offset,
                        Total = (int) total
                    }
                };
            }
        }

        #region Playlist search and index

        /// <summary>
        /// Reset ES and create a index settings, indexes and mapping
        /// </summary>
        public async Task SetupIndexAndMappingAsync()
        {
            // Splits on word boundaries, lowercases and folds accented letters to ASCII, so 'Café'
            // and 'cafe' produce the same term.
            var analyzer = new CustomAnalyzer
            {
                Filter = new List<string>
                {
                    "standard",
                    "lowercase",
                    "asciifolding"
                },
                Tokenizer = "standard",
            };

            // Deleting first is destructive: every indexed playlist is lost and must be indexed
            // again after setup.
            if ((await ElasticClient.Indices.ExistsAsync(_elasticIndexName)).Exists)
            {
                await ElasticClient.Indices.DeleteAsync(_elasticIndexName);
            }

            // Registers the analyzer under AsciifoldingAnalyzerName in the index settings; the
            // search requests refer to it only by that name.
            await ElasticClient.Indices.CreateAsync(_elasticIndexName, c => c
                    .Settings(s => s.Analysis(analysis => analysis
                            .Analyzers(analyzers => analyzers
                                .Custom(AsciifoldingAnalyzerName, ad => analyzer)
                            )
                        )
                    )
            );

            await ElasticClient.Indices.CreateAsync(_elasticIndexName);

            // AutoMap infers field types from each document class's properties, and both playlist
            // types are mapped into the same index.
            await ElasticClient.MapAsync<SpotifyPlaylistIndexItem>(m => m.AutoMap());
            await ElasticClient.MapAsync<AppleMusicPlaylistIndexItem>(m => m.AutoMap());
        }

        /// <summary>
        /// Index a set of playlists
        /// </summary>
        public async Task IndexSpotifyPlaylistsAsync(List<SpotifyPlaylistIndexItem> playlists)
        {
            // Sends all playlists in one bulk request. Errors is true if any single item failed,
            // and items that succeeded stay indexed even though the exception is thrown.
            var indexResults = await ElasticClient.IndexManyAsync(playlists);
            if (indexResults.Errors)
            {
                throw new Exception("ElasticSearch error when indexing playlists");
            }
        }

        /// <summary>
        /// Delete a set of playlists
        /// </summary>
        public async Task RemoveSpotifyPlaylistsFromIndexAsync(List<SpotifyPlaylistIndexItem> playlists)
        {
            // Deletes in one bulk request; a single failed item raises the exception while the
            // other deletions stand.
            var indexResults = await ElasticClient.DeleteManyAsync(playlists);
            if (indexResults.Errors)
            {
                throw new Exception("ElasticSearch error when removing playlists from index");
            }
        }

        /// <summary>
        /// Index a set of playlists
        /// </summary>
        public async Task IndexAppleMusicPlaylistsAsync(List<AppleMusicPlaylistIndexItem> playlists)
        {
            // Same bulk rule as the other index method, for AppleMusicPlaylistIndexItem documents.
            var indexResults = await ElasticClient.IndexManyAsync(playlists);
            if (indexResults.Errors)
            {
                throw new Exception("ElasticSearch error when indexing apple music playlists");
            }
        }

        /// <summary>
        /// Delete a set of playlists
        /// </summary>
        public async Task RemoveAppleMusicPlaylistsFromIndexAsync(List<AppleMusicPlaylistIndexItem> playlists)
        {
            // Same bulk rule as the other remove method, for AppleMusicPlaylistIndexItem
            // documents.
            var indexResults = await ElasticClient.DeleteManyAsync(playlists);
            if (indexResults.Errors)
            {
                throw new Exception("ElasticSearch error when removing apple music playlists from index");
            }
        }

        /// <summary>
        /// Search by name of a playlist
        /// </summary>
        public async Task<List<SpotifyPlaylistIndexItem>> SearchSpotifyPlaylistAsync(string searchQuery, int limit, int? buzzCategoryId = null)
        {
            // Take caps the hits returned, and Analyzer makes the query text go through the
            // asciifolding analyzer; Documents come back in score order.
            var searchResults = await ElasticClient.SearchAsync<SpotifyPlaylistIndexItem>(GetSpotifyPlaylistSearchDescriptor(searchQuery).Take(limit).Analyzer(AsciifoldingAnalyzerName));

            return searchResults.Documents.ToList();
        }

        /// <summary>
        /// Search by name of a playlist
        /// </summary>
        public async Task<List<AppleMusicPlaylistIndexItem>> SearchAppleMusicPlaylistAsync(string searchTerm, int limit)
        {
            // Same request shape as the other playlist search, against AppleMusicPlaylistIndexItem
            // documents.
            var searchResults = await ElasticClient.SearchAsync<AppleMusicPlaylistIndexItem>(GetAppleMusicPlaylistSearchDescriptor(searchTerm).Take(limit).Analyzer(AsciifoldingAnalyzerName));

            return searchResults.Documents.ToList();
        }

        /// <summary>
        /// Turns the raw query into five query_string variants over Name and scores each hit by
        /// text relevance times popularity.
        /// </summary>
        private SearchDescriptor<SpotifyPlaylistIndexItem> GetSpotifyPlaylistSearchDescriptor(string query)
        {
            // Splits on whitespace runs: 'red hot' gives exactTerms 'red AND hot', wildCard 'red*
            // AND hot*', fuzzy 'red~ AND hot~', fuzzyWildcard 'red*~ AND hot*~' and
            // fuzzyTrailingWildcard 'red~ AND hot*~'. Leading or trailing whitespace leaves an
            // empty first or last word, so ' chill' counts as two words.
            var words = Regex.Split(query, @"\s+");
            var exactTerms = string.Join(" AND ", words);
            var wildCard = string.Join("* AND ", words) + "*";
            var fuzzy = string.Join("~ AND ", words) + "~";
            var fuzzyWildcard = string.Join("*~ AND ", words) + "*~";
            var fuzzyTrailingWildcard = string.Join("~ AND ", words) + "*~";

            // If more than a single word, use a full text search algorithm
            if (words.Length > 1)
            {
                // Clauses joined with | become should clauses, so a document matching several
                // variants adds up their scores, and an exact match with boost 10 outranks a
                // prefix match with boost 2. Fuzziness.Auto allows no edits for words of up to two
                // characters, one edit for three to five characters and two edits for longer
                // words. Log1P multiplies the text score by log10(1 + Followers): 999 followers
                // triples it, 9 leaves it unchanged and 0 zeroes it.
                return new SearchDescriptor<SpotifyPlaylistIndexItem>().Query(q =>
                    q.FunctionScore(fs =>
                        fs.Query(q1 =>
                                q1.QueryString(q2 => q2.Fields(f => f.Field(i => i.Name)).Query(wildCard).Boost(2))
                                | q1.QueryString(q5 =>
                                    q5.Fields(f => f.Field(i => i.Name)).Query(exactTerms).Boost(10))
                                | q1.QueryString(q6 =>
                                    q6.Fields(f => f.Field(i => i.Name)).Query(fuzzy).Fuzziness(Fuzziness.Auto))
                                | q1.QueryString(q7 =>
                                    q7.Fields(f => f.Field(i => i.Name)).Query(fuzzyWildcard).Fuzziness(Fuzziness.Auto))
                                | q1.QueryString(q9 =>
                                    q9.Fields(f => f.Field(i => i.Name)).Query(fuzzyTrailingWildcard).Fuzziness(Fuzziness.Auto))
                            )
                            .Functions(func => func.FieldValueFactor(fvf =>
                                fvf.Field(fo => fo.Followers)
                                    .Modifier(FieldValueFactorModifier.Log1P))))
                );
            }

            // else use a partial search algorithm
            return new SearchDescriptor<SpotifyPlaylistIndexItem>()
                .Query(q =>
                    q.FunctionScore(fs =>
                        fs.Query(q1 =>
                                q1.QueryString(q3 =>
                                    q3.Fields(f => f.Field(i => i.Name)).Query(exactTerms).Boost(10))
                                | q1.QueryString(q4 =>
                                    q4.Fields(f => f.Field(i => i.Name)).Query(wildCard).Boost(2))
                                | q1.QueryString(q5 =>
                                    q5.Fields(f => f.Field(i => i.Name)).Query(exactTerms).Boost(10))
                                | q1.QueryString(q6 =>
                                    q6.Fields(f => f.Field(i => i.Name)).Query(fuzzy).Fuzziness(Fuzziness.Auto))
                                | q1.QueryString(q7 =>
                                    q7.Fields(f => f.Field(i => i.Name)).Query(fuzzyWildcard).Fuzziness(Fuzziness.Auto))
                                | q1.QueryString(q9 =>
                                    q9.Fields(f => f.Field(i => i.Name)).Query(fuzzyTrailingWildcard).Fuzziness(Fuzziness.Auto))
                            )
                            .Functions(func => func.FieldValueFactor(fvf =>
                                fvf.Field(fo => fo.Followers)
                                    .Modifier(FieldValueFactorModifier.Log1P))))
                );
        }

        /// <summary>
        /// Same construction as the other descriptor builder, but popularity comes from
        /// Streams56Days.
        /// </summary>
        private SearchDescriptor<AppleMusicPlaylistIndexItem> GetAppleMusicPlaylistSearchDescriptor(string query)
        {
            // A single word such as 'chill' gives 'chill', 'chill*', 'chill~', 'chill*~' and
            // 'chill*~', so the last two variants are identical for one-word queries.
            var words = Regex.Split(query, @"\s+");
            var exactTerms = string.Join(" AND ", words);
            var wildCard = string.Join("* AND ", words) + "*";
            var fuzzy = string.Join("~ AND ", words) + "~";
            var fuzzyWildcard = string.Join("*~ AND ", words) + "*~";
            var fuzzyTrailingWildcard = string.Join("~ AND ", words) + "*~";

            // If more than a single word, use a full text search algorithm
            if (words.Length > 1)
            {
                // Scored like the other multi-word branch: log10(1 + Streams56Days) scales the
                // text score, so a playlist with no streams in that field scores zero however well
                // its name matches.
                return new SearchDescriptor<AppleMusicPlaylistIndexItem>().Query(q =>
                    q.FunctionScore(fs =>
                        fs.Query(q1 =>
                                q1.QueryString(q2 =>
                                        q2.Fields(f => f.Field(i => i.Name)).Query(wildCard).Boost(2))
                                    | q1.QueryString(q5 =>
                                        q5.Fields(f => f.Field(i => i.Name)).Query(exactTerms).Boost(10))
                                    | q1.QueryString(q6 =>
                                        q6.Fields(f => f.Field(i => i.Name)).Query(fuzzy).Fuzziness(Fuzziness.Auto))
                                    | q1.QueryString(q7 =>
                                        q7.Fields(f => f.Field(i => i.Name)).Query(fuzzyWildcard)
                                            .Fuzziness(Fuzziness.Auto))
                                    | q1.QueryString(q9 =>
                                        q9.Fields(f => f.Field(i => i.Name)).Query(fuzzyTrailingWildcard)
                                            .Fuzziness(Fuzziness.Auto))
                            )
                            .Functions(func => func.FieldValueFactor(fvf =>
                                fvf.Field(fo => fo.Streams56Days)
                                    .Modifier(FieldValueFactorModifier.Log1P))))
                );
            }

            // else use a partial search algorithm
            return new SearchDescriptor<AppleMusicPlaylistIndexItem>()
                .Query(q =>
                    q.FunctionScore(fs =>
                        fs.Query(q1 =>
                                q1.QueryString(q3 =>
                                    q3.Fields(f => f.Field(i => i.Name)).Query(exactTerms).Boost(10))
                                | q1.QueryString(q4 =>
                                    q4.Fields(f => f.Field(i => i.Name)).Query(wildCard).Boost(2))
                                | q1.QueryString(q5 =>
                                    q5.Fields(f => f.Field(i => i.Name)).Query(exactTerms).Boost(10))
                                | q1.QueryString(q6 =>
                                    q6.Fields(f => f.Field(i => i.Name)).Query(fuzzy).Fuzziness(Fuzziness.Auto))
                                | q1.QueryString(q7 =>
                                    q7.Fields(f => f.Field(i => i.Name)).Query(fuzzyWildcard).Fuzziness(Fuzziness.Auto))
                                | q1.QueryString(q9 =>
                                    q9.Fields(f => f.Field(i => i.Name)).Query(fuzzyTrailingWildcard).Fuzziness(Fuzziness.Auto))
                            )
                            .Functions(func => func.FieldValueFactor(fvf =>
                                fvf.Field(fo => fo.Streams56Days)
                                    .Modifier(FieldValueFactorModifier.Log1P))))
                );
        }
        #endregion
    }
}
