/*
 * Stores and queries playlists, their per-storefront names and artwork, current tracklists and
 * dated tracklist history in MySQL, and answers song-centred questions such as which playlists
 * hold an ISRC and at what positions over time. Most playlist reads share one column list,
 * PlaylistDatabaseFields, and one row mapper, BuildPlaylistFromDb, so every query feeding that
 * mapper must select those columns and join the storefront data table under the alias ps. Writes
 * to the playlist table then drop the single cache entry that holds all cached playlist lists.
 * History is written as track rows followed by one date row per snapshot, and the date rows drive
 * the date and timestamp lookups. Most methods open their own connection from DatabaseHandler,
 * read-only for queries, and dispose it before returning.
 */
using Dapper;
using MySql.Data.MySqlClient;
using PetaPoco;
using Sony.Norraro.AppleMusic.Data;
using Sony.Norraro.AppleMusic.Data.Internal;
using Sony.Norraro.AppleMusic.Models;
using Sony.Norraro.Contracts.Definitions;
using Sony.Norraro.Contracts.Entities;
using Sony.Norraro.Database;
using Sony.Norraro.DistributedCaching;
using Sony.Norraro.Utility;
using Sony.Norraro.Utility.Extensions;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace Sony.Norraro.AppleMusic.Playlists
{
    /// <summary>
    /// Holds no per-request state apart from the distributed cache handler, so one instance can
    /// serve many calls; every database call works on a connection it opens itself.
    /// </summary>
    public class AppleMusicPlaylistManager
    {
        public const string DefaultStorefrontForTrackList = "us";
        /// <summary>
        /// Only the cache helpers below read this handler; the database methods never touch it.
        /// </summary>
        private readonly DistributedCacheHandler _distributedCacheHandler;
        /// <summary>
        /// The one cache entry under which a whole dictionary of cached playlist lists is kept,
        /// keyed by the strings that GetPlaylistsCacheKey builds; removing it clears every cached
        /// list at once.
        /// </summary>
        private const string _cacheKeysCacheKey = "playlists_cache_keys_list";
        /// <summary>
        /// Prefix of each per-query key inside the cached dictionary; filters and paging are
        /// appended to it.
        /// </summary>
        private const string _allPlaylistsCacheKey = "playlists_cache_key";

        /// <summary>
        /// The handler is stored as given; the constructor does not check it for null.
        /// </summary>
        public AppleMusicPlaylistManager(DistributedCacheHandler distributedCacheHandler)
        {
            this._distributedCacheHandler = distributedCacheHandler;
        }

        /// <summary>
        /// Get a list of Playlist objects
        /// </summary>
        public async Task<PaginatedContent<AppleMusicPlaylist>> GetPlaylistsAsync(int? buzzCategory = null, int? buzzUserId = null, string buzzCountryCode = null, string storefront = null, int? limit = null, int offset = 0)
        {
            // Chooses one of two SELECTs: with no Buzz filter at all it reads every playlist that
            // is not removed; with any filter it inner-joins curators to the BuzzUser table so
            // that only playlists whose curator matches the filters remain. Both use
            // SQL_CALC_FOUND_ROWS so that GetPaginatedPlaylistsFromDbAsync can read the unpaged
            // total afterwards.
            MySqlCommand cmd;
            // MySQL LIMIT takes "offset, count". With offset 20 and limit 10 this yields "20, 10";
            // with no limit it would be just "20", but it is only used when a limit is present, so
            // a null limit returns all rows and the offset is then ignored.
            var limitString = $"{offset}{(limit.HasValue ? $", {limit.Value}" : string.Empty)}";
            // A blank or whitespace country code counts as no filter, the same as null, so it
            // selects the cheaper unfiltered query.
            if (buzzCategory == null && buzzUserId == null && string.IsNullOrWhiteSpace(buzzCountryCode))
            {
                cmd = new MySqlCommand("SELECT SQL_CALC_FOUND_ROWS " +
                                       PlaylistDatabaseFields +
                                       " FROM tblAppleMusicPlaylist AS p" +
                                       " LEFT JOIN tblAppleMusicPlaylistStorefrontData AS ps ON p.Id = ps.playlistId AND ps.storefront=@storefront" +
                                       " LEFT JOIN tblAppleMusicCurator AS c ON p.CuratorId = c.Id" +
                                       " LEFT JOIN tblPlaylistIgnoredPlaylist AS ip ON ip.playlistId=p.Id AND ip.musicServiceId=@appleMusicServiceId" +
                                       " WHERE p.Removed = 0 " +
                                       (limit != null ? $"LIMIT {limitString}" : string.Empty));
            }
            else
            {
                // The derived table applies each Buzz filter only when its parameter is non-null
                // ("@x IS NULL OR ..."), so any mix of the three filters works with one statement.
                // The curator Id is matched to BuzzUser.Username, linking a curator to its Buzz
                // user.
                cmd = new MySqlCommand("SELECT SQL_CALC_FOUND_ROWS " +
                       PlaylistDatabaseFields +
                       " FROM tblAppleMusicPlaylist AS p" +
                       " LEFT JOIN tblAppleMusicPlaylistStorefrontData AS ps ON p.Id = ps.playlistId AND ps.storefront=@storefront" +
                       " LEFT JOIN tblAppleMusicCurator AS c ON p.CuratorId = c.Id" +
                       " LEFT JOIN tblPlaylistIgnoredPlaylist AS ip ON ip.playlistId = p.Id AND ip.musicServiceId = @appleMusicServiceId" +
                       " INNER JOIN( SELECT u.CountryCode, c.Id AS cId" +
                       " FROM tblAppleMusicCurator AS c" +
                       " INNER JOIN BuzzUser AS u ON c.Id = u.Username" +
                       " WHERE (@countryCode IS NULL OR u.CountryCode = @countryCode)" +
                       " AND (@buzzUserId IS NULL OR u.ID = @buzzUserId)" +
                       " AND (@buzzCategory IS NULL OR u.CategoryId = @buzzCategory)" +
                       " ) AS buzz ON p.CuratorId = buzz.cId" +
                       " WHERE p.Removed = 0 " +
                       (limit != null ? $"LIMIT {limitString}" : string.Empty));
                // These three parameters exist only in the filtered query, so they are added only
                // in this branch; a null value makes its filter condition true for every row.
                cmd.Parameters.AddWithValue("@countryCode", buzzCountryCode);
                cmd.Parameters.AddWithValue("@buzzUserId", buzzUserId);
                cmd.Parameters.AddWithValue("@buzzCategory", buzzCategory);
            }
            // Both queries share the ignored-playlist join and the storefront join, so these
            // parameters are bound for either branch. A null storefront makes
            // "ps.storefront=@storefront" match nothing, and the COALESCE in
            // PlaylistDatabaseFields then falls back to the base name and artwork.
            cmd.Parameters.AddWithValue("@appleMusicServiceId", (int)MusicService.AppleMusic);
            cmd.Parameters.AddWithValue("@storefront", storefront);

            // The command is built without a connection; the helper attaches one, runs it and
            // reads FOUND_ROWS on that same connection.
            return await GetPaginatedPlaylistsFromDbAsync(cmd, limit, offset);
        }

        /// <summary>
        /// Gets playlists by passed Ids
        /// </summary>
        /// <returns>Playlists</returns>
        public async Task<List<AppleMusicPlaylist>> GetPlaylistsByIds(IEnumerable<string> ids)
        {

            // Reads the playlists whose Id appears in the list. The storefront join has no
            // storefront condition, so a playlist with rows for several storefronts comes back
            // once per such row, each with that storefront's name and artwork, and the result can
            // hold the same Id more than once.
            var playlists = new List<AppleMusicPlaylist>();
            using (var conn = await DatabaseHandler.GetOpenReadOnlyConnectionAsync().ConfigureAwait(false))
            {
                // The Id list is placed directly into the IN clause through ToCommaSeparated
                // rather than as parameters; the SQL is only valid if that produces a list MySQL
                // accepts between the parentheses.
                var cmd = new MySqlCommand("SELECT " +
                                           PlaylistDatabaseFields +
                                           " FROM tblAppleMusicPlaylist AS p" +
                                           " LEFT JOIN tblAppleMusicPlaylistStorefrontData AS ps ON p.Id = ps.playlistId" +
                                           " LEFT JOIN tblAppleMusicCurator AS c ON p.CuratorId = c.Id" +
                                           $" WHERE p.Id IN ({ids.ToCommaSeparated()})"
                                           , conn);

                // Rows are mapped in the order the server returns them; no ORDER BY is given.
                using (var reader = await cmd.ExecuteReaderAsync())
                {
                    while (await reader.ReadAsync())
                    {
                        var playlist = BuildPlaylistFromDb<AppleMusicPlaylist>(reader);
                        playlists.Add(playlist);
                    }
                }
            }
            return playlists;

        }

        /// <summary>
        /// Gets Ignoring playlist Country Overview for Users
        /// </summary>
        /// <returns>PlaylistCountryOverview</returns>
        public async Task<List<PlaylistCountryOverview>> GetPlaylistCountryOverviewAsync(StaticBuzzCategory buzzCategoryId)
        {
            // Counts, for one Buzz category, how many playlists that are not removed belong to
            // curators in each country, one entry per country code.
            var countryOverviews = new List<PlaylistCountryOverview>();
            using (var conn = await DatabaseHandler.GetOpenReadOnlyConnectionAsync().ConfigureAwait(false))
            {
                // The curator Id is cast to a string so it can be compared with the Username
                // column of BuzzUser, and the Buzz user must belong to the same music service. The
                // ignored-playlist join adds no condition to WHERE, so it neither filters nor
                // multiplies the count unless several ignore rows exist for a playlist.
                const string sql = @"SELECT b.countryCode, COUNT(*) as playlistCount FROM tblAppleMusicPlaylist AS p
                                " +
                                   "LEFT JOIN tblAppleMusicCurator AS c ON p.CuratorId = c.Id" +
                                   " LEFT JOIN tblPlaylistIgnoredPlaylist AS ip ON ip.playlistId = p.Id AND ip.musicServiceId = @appleMusicServiceId" +
                                   " INNER JOIN BuzzUser AS b ON CAST(c.Id as char(500)) = b.Username AND b.musicServiceId = @appleMusicServiceId" +
                                   " WHERE b.CategoryId = @buzzCategoryId AND p.Removed = 0 GROUP BY b.countryCode ";
                var cmd = new MySqlCommand(sql, conn);
                cmd.Parameters.AddWithValue("@appleMusicServiceId", MusicService.AppleMusic);
                cmd.Parameters.AddWithValue("@buzzCategoryId", (int)buzzCategoryId);

                using (var reader = await cmd.ExecuteReaderAsync())
                {
                    while (await reader.ReadAsync())
                    {

                        // Each grouped row holds the country and its COUNT(*); a missing count
                        // becomes 0 through the fallback.
                        var countryOverview = new PlaylistCountryOverview
                        {
                            CountryCode = reader.GetString("countryCode"),
                            PlaylistCount = reader.GetIntOrFallback("playlistCount", 0)
                        };

                        countryOverviews.Add(countryOverview);
                    }
                    reader.Close();

                }
            }
            return countryOverviews;

        }

        /// <summary>
        /// Gets a list of playlists and country data for a song.
        /// </summary>
        /// <param name="storefront">The storefront id</param>
        /// <param name="isrc">The isrc for the song</param>
        public async Task<AppleMusicPlaylistWithTrackData> GetPlaylistsWithTrackAsync(string storefront, string isrc, int limit, int offset)
        {
            // Finds the playlists that contain a song with the given ISRC, one row per playlist
            // because of GROUP BY p.id, with the track's smallest position, its tracklist
            // timestamps, the playlist's total track count and the newest Added time in that
            // storefront. A null storefront disables the storefront filter, so all storefronts are
            // searched, while the ps join then matches nothing and name and artwork come from the
            // base table.
            var sql = @"SELECT SQL_CALC_FOUND_ROWS DISTINCT " +
                               PlaylistDatabaseFields +
                               ", MIN(tl.position) as position, tl.Added, tl.Storefront, " +
                               " tl.PreviousPosition, tl.LatestPositionChange," +
                               " (SELECT COUNT(*) FROM tblAppleMusicPlaylistTracklist AS ip WHERE ip.playlistid=p.id AND ip.Storefront = tl.storefront) as trackCount," +
                               " (SELECT MAX(added) FROM tblAppleMusicPlaylistTracklist AS ip WHERE ip.playlistid=p.id AND ip.Storefront = tl.storefront) as tracksLatestAdded" +
                               " FROM tblAppleMusicPlaylist AS p" +
                               " LEFT JOIN tblAppleMusicPlaylistStorefrontData AS ps ON p.Id = ps.playlistId AND ps.storefront=@storefront" +
                               " LEFT JOIN tblAppleMusicCurator AS c ON p.CuratorId = c.Id" +
                               " LEFT JOIN tblPlaylistIgnoredPlaylist AS ip ON ip.playlistId=p.Id AND ip.musicServiceId=@appleMusicServiceId" +
                               " INNER JOIN tblAppleMusicPlaylistTracklist as tl ON p.Id = tl.playlistId " +
                               " INNER JOIN tblAppleMusicSong AS s ON s.id = tl.songId AND s.storefront = tl.storefront" +
                               " WHERE p.Removed = 0 AND s.isrc = @isrc AND (@storefront IS NULL OR tl.Storefront = @storefront) " +
                               " GROUP BY p.id LIMIT @offset, @limit ";

            // LIMIT takes bound parameters here, so limit and offset must be non-negative
            // integers; unlike GetPlaylistsAsync a limit is always applied.
            var cmd = new MySqlCommand(sql);
            cmd.Parameters.AddWithValue("@storefront", storefront);
            cmd.Parameters.AddWithValue("@isrc", isrc);
            cmd.Parameters.AddWithValue("@limit", limit);
            cmd.Parameters.AddWithValue("@offset", offset);
            cmd.Parameters.AddWithValue("@appleMusicServiceId", (int)MusicService.AppleMusic);

            var playlists = new PaginatedContent<AppleMusicPlaylistWithTrack>();
            // PlaylistsId collects each returned Id once and Storefronts collects every storefront
            // seen, so callers can issue follow-up queries without walking the playlists.
            var playlistsId = new HashSet<string>();
            var storefronts = new HashSet<string>();

            // The requested storefront is added as given, while storefronts read from rows are
            // lowercased, so a mixed-case request and its row can appear as two entries in the
            // set.
            if (!string.IsNullOrWhiteSpace(storefront))
            {
                storefronts.Add(storefront);
            }

            // The command and the FOUND_ROWS query must share one connection, because FOUND_ROWS
            // reports the count of the previous SELECT on that session.
            using (var conn = await DatabaseHandler.GetOpenReadOnlyConnectionAsync().ConfigureAwait(false))
            {
                cmd.Connection = conn;
                using (var reader = await cmd.ExecuteReaderAsync())
                {
                    while (await reader.ReadAsync())
                    {
                        // Merges rows by playlist Id, ignoring case, so each playlist object
                        // gathers one Countries entry per row. With GROUP BY p.id there is
                        // normally one row per playlist, giving one country entry each.
                        var playlistId = reader.GetString("Id");
                        // The lookup scans the list for every row, so its cost grows with the
                        // square of the page size; pages are bounded by the limit.
                        var playlist = playlists.Items.FirstOrDefault(p => p.Id.Equals(playlistId, StringComparison.InvariantCultureIgnoreCase));
                        if (playlist == null)
                        {
                            playlist = AppleMusicPlaylistManager.BuildPlaylistFromDb<AppleMusicPlaylistWithTrack>(reader);
                            playlist.Countries = new List<AppleMusicTracklistWithTrackInfo>();
                            playlists.Items.Add(playlist);
                            playlistsId.Add(playlist.Id);
                        }

                        // Storefronts are lowercased before being stored in both the entry and the
                        // set, so callers can compare them without regard to case.
                        var storefrontFromDb = reader.GetString("Storefront").ToLowerInvariant();
                        storefronts.Add(storefrontFromDb);
                        playlist.Countries.Add(
                            new AppleMusicTracklistWithTrackInfo
                            {
                                Added = reader.GetUtcDateTimeOrDefault("Added"),
                                TrackPosition = reader.GetInt32("position"),
                                PlaylistTrackCount = reader.GetInt32("trackCount"),
                                Storefront = storefrontFromDb,
                                PreviousPosition = reader.GetIntOrDefault("PreviousPosition"),
                                LatestPositionChange = reader.GetUtcDateTimeOrDefault("LatestPositionChange"),
                                TrackLatestAdded = reader.GetUtcDateTimeOrDefault("tracksLatestAdded")
                            });
                    }
                }

                // Total is the number of groups the query would have returned without LIMIT, read
                // as a long and narrowed to int for the pagination object.
                using (var countCommand = new MySqlCommand("Select FOUND_ROWS()", conn))
                {
                    var total = (long)await countCommand.ExecuteScalarAsync();
                    playlists.Pagination = new Pagination() { Limit = limit, Offset = offset, Total = (int)total };
                }
            }
            // Storefronts and PlaylistsId are exposed as the HashSets built above.
            return new AppleMusicPlaylistWithTrackData { Playlists = playlists, Storefronts = storefronts, PlaylistsId = playlistsId };
        }

        /// <summary>
        /// Builds a key from the filters that are present, each appended after an underscore in a
        /// fixed order. For category 3, no user, country "se", limit 10 and offset 0 the key is
        /// "playlists_cache_key_3_se_10"; an offset of 0 adds nothing, and a missing filter adds
        /// nothing.
        /// </summary>
        private string GetPlaylistsCacheKey(int? buzzCategory, int? buzzUserId, string buzzCountryCode, int? limit, int offset)
        {
            var cacheKey = AppleMusicPlaylistManager._allPlaylistsCacheKey;
            if (buzzCategory != null)
            {
                cacheKey += $"_{buzzCategory.Value}";
            }
            if (buzzUserId != null)
            {
                cacheKey += $"_{buzzUserId.Value}";
            }
            if (string.IsNullOrWhiteSpace(buzzCountryCode) == false)
            {
                cacheKey += $"_{buzzCountryCode}";
            }
            if (limit != null)
            {
                cacheKey += $"_{limit.Value}";
            }
            if (offset > 0)
            {
                cacheKey += $"_{offset}";
            }

            return cacheKey;
        }

        /// <summary>
        /// Reads the whole dictionary of cached lists, sets or replaces the list for this key, and
        /// writes the dictionary back under the single shared key. Reading and writing are two
        /// separate calls, so a change made by another writer between them is replaced by this
        /// write.
        /// </summary>
        private void AddPlaylistsCache(string cacheKey, List<AppleMusicPlaylist> playlists)
        {
            // The "as" cast yields null when nothing is cached or the cached object has another
            // type, and in both cases a new empty dictionary is started.
            var playlistCacheKeys = _distributedCacheHandler.Get(_cacheKeysCacheKey) as Dictionary<string, List<AppleMusicPlaylist>>;
            if (playlistCacheKeys == null)
            {
                playlistCacheKeys = new Dictionary<string, List<AppleMusicPlaylist>>();
            }

            // The indexer alone would both add and replace; the branch gives the same result
            // either way.
            if (playlistCacheKeys.ContainsKey(cacheKey))
            {
                playlistCacheKeys[cacheKey] = playlists;
            }
            else
            {
                playlistCacheKeys.Add(cacheKey, playlists);
            }
            // The stored value is the full dictionary, so each put carries every cached list, not
            // only the new one.
            this._distributedCacheHandler.Put(_cacheKeysCacheKey, playlistCacheKeys);
        }

        /// <summary>
        /// Returns the cached list for the key, or null when the dictionary is missing, has another
        /// type, or lacks the key; null means the caller must go to the database.
        /// </summary>
        private List<AppleMusicPlaylist> GetPlaylistsFromCache(string cacheKey)
        {
            // Get the cached playlists if available.
            var playlistCacheKeys = _distributedCacheHandler.Get(_cacheKeysCacheKey) as Dictionary<string, List<AppleMusicPlaylist>>;
            return playlistCacheKeys?.ContainsKey(cacheKey) == true ? playlistCacheKeys[cacheKey] : null;
        }

        /// <summary>
        /// Drops all cached lists at once rather than single keys, since any playlist change may
        /// affect lists built from any filter.
        /// </summary>
        private void DropPlaylistsCache()
        {
            _distributedCacheHandler.Remove(_cacheKeysCacheKey);
        }

        /// <summary>
        /// Gets playlists that has not been updated
        /// </summary>
        /// <returns>Playlists</returns>
        public async Task<List<AppleMusicPlaylist>> GetNotUpdatedPlaylistsAsync(string storefront = null)
        {
            // Returns every playlist whose LatestUpdate is still NULL, including removed ones,
            // since the query has no Removed condition. A null storefront leaves the storefront
            // join empty, so names and artwork come from the base table.
            var playlists = new List<AppleMusicPlaylist>();
            using (var conn = await DatabaseHandler.GetOpenReadOnlyConnectionAsync().ConfigureAwait(false))
            {
                var cmd = new MySqlCommand("SELECT " +
                                           PlaylistDatabaseFields +
                                   " FROM tblAppleMusicPlaylist AS p" +
                                   " LEFT JOIN tblAppleMusicPlaylistStorefrontData AS ps ON p.Id = ps.playlistId AND ps.storefront=@storefront" +
                                   " LEFT JOIN tblAppleMusicCurator AS c ON p.CuratorId = c.Id" +
                                   " LEFT JOIN tblPlaylistIgnoredPlaylist AS ip ON ip.playlistId=p.Id AND ip.musicServiceId=@appleMusicServiceId" +
                                   "  WHERE p.LatestUpdate IS NULL "
                                   , conn);

                cmd.Parameters.AddWithValue("@appleMusicServiceId", (int)MusicService.AppleMusic);
                cmd.Parameters.AddWithValue("@storefront", storefront);

                using (var reader = await cmd.ExecuteReaderAsync())
                {
                    while (await reader.ReadAsync())
                    {

                    // Each row is mapped with the shared mapper, which relies on the columns of
                    // PlaylistDatabaseFields.
                    var playlist = BuildPlaylistFromDb<AppleMusicPlaylist>(reader);
                        playlists.Add(playlist);
                    }
                }
            }
            return playlists;
        }

        /// <summary>
        /// Runs a SQL_CALC_FOUND_ROWS query built by the caller without a connection and pairs its
        /// rows with the unpaged total, so callers get one page plus the total count.
        /// </summary>
        private async Task<PaginatedContent<AppleMusicPlaylist>> GetPaginatedPlaylistsFromDbAsync(MySqlCommand cmd, int? limit, int offset)
        {
            var playlists = new PaginatedContent<AppleMusicPlaylist>();
            using (var conn = await DatabaseHandler.GetOpenReadOnlyConnectionAsync().ConfigureAwait(false))
            {
                // The command gets its connection here; it must not already be bound to another
                // open connection the caller still uses.
                cmd.Connection = conn;

                using (var reader = await cmd.ExecuteReaderAsync())
                {
                    while (await reader.ReadAsync())
                    {
                        var playlist = BuildPlaylistFromDb<AppleMusicPlaylist>(reader);
                        playlists.Items.Add(playlist);
                    }
                }

                // Must run right after the SELECT on the same connection, or FOUND_ROWS would not
                // refer to it. Limit and offset are echoed back as given, so a null limit stays
                // null in the pagination.
                using (var countCommand = new MySqlCommand("Select FOUND_ROWS()", conn))
                {
                    var total = (long)await countCommand.ExecuteScalarAsync();
                    playlists.Pagination = new Pagination() { Limit = limit, Offset = offset, Total = (int)total };
                }
            }

            return playlists;
        }

        /// <summary>
        /// Maps the current reader row to a new playlist of type T, so the subtypes
        /// AppleMusicPlaylistWithTrack and AppleMusicPreviousPlaylist can be filled by the same
        /// code and then extended by their callers. The row must contain every column named in
        /// PlaylistDatabaseFields.
        /// </summary>
        private static T BuildPlaylistFromDb<T>(DbDataReader reader) where T : AppleMusicPlaylist, new()
        {
            var playlist = new T();
            playlist.Id = reader.GetString("Id");
            playlist.Name = reader.GetString("Name");
            playlist.Artwork = reader.GetString("Artwork");
            playlist.PlaylistType = reader.GetString("PlaylistType");
            playlist.CuratorId = reader.GetLongOrDefault("CuratorId");
            playlist.CuratorType = reader.GetString("CuratorType");
            playlist.Removed = reader.GetBoolean("Removed");
            playlist.LatestUpdate = reader.GetUtcDateTimeOrDefault("LatestUpdate");
            return playlist;
        }

        /// <summary>
        /// Shared column list for playlist reads. Name and artwork prefer the storefront-specific
        /// row (alias ps) and fall back to the base playlist row, so any query using this list must
        /// join tblAppleMusicPlaylistStorefrontData as ps, even when it matches nothing.
        /// </summary>
        private string PlaylistDatabaseFields { get => "p.Id, COALESCE(ps.name, p.Name) as name, COALESCE(ps.artwork, p.Artwork) as artwork, PlaylistType, CuratorId, Removed, CuratorType, p.LatestUpdate"; }
        /// <summary>
        /// Gets a playlist
        /// </summary>
        /// <param name="playlistId">The playlist Id</param>
        /// <param name="storefront">The storefront</param>
        /// <returns>A Playlist</returns>
        public async Task<AppleMusicPlaylist> GetPlaylistAsync(string playlistId, string storefront = null)
        {
            // Returns null when no row matches the Id; only the first row is mapped.
            AppleMusicPlaylist playlist = null;
            using (var conn = await DatabaseHandler.GetOpenReadOnlyConnectionAsync().ConfigureAwait(false))
            {
                // Unlike the list queries this one does not filter on Removed, so a removed
                // playlist is still found, which AddOrUpdatePlaylistAsync relies on to update
                // rather than insert it again.
                var cmd = new MySqlCommand("SELECT " +
                                           PlaylistDatabaseFields +
                                   " FROM tblAppleMusicPlaylist AS p" +
                                   " LEFT JOIN tblAppleMusicPlaylistStorefrontData AS ps ON p.Id = ps.playlistId AND ps.storefront=@storefront" +
                                   " LEFT JOIN tblAppleMusicCurator AS c ON p.CuratorId = c.Id" +
                                   " WHERE p.Id = @playlistId"
                                   , conn);

                cmd.Parameters.AddWithValue("@playlistId", playlistId);
                cmd.Parameters.AddWithValue("@storefront", storefront);

                using (var reader = await cmd.ExecuteReaderAsync())
                {
                    // With a storefront join only one storefront row can match per playlist, so at
                    // most one row is expected.
                    if (await reader.ReadAsync())
                    {
                        playlist = BuildPlaylistFromDb<AppleMusicPlaylist>(reader);
                    }
                }
            }
            return playlist;
        }

        /// <summary>
        /// Inserts a new playlist row; Removed is not written, so the table's column default
        /// applies. The cache is dropped afterwards so cached lists include the new playlist.
        /// </summary>
        private async Task AddPlaylistAsync(AppleMusicPlaylist playlist)
        {
            using (var conn = await DatabaseHandler.GetOpenConnectionAsync().ConfigureAwait(false))
            {
                // Every value is bound as a parameter; a duplicate Id fails on the table's key if
                // Id is unique, and the exception reaches the caller before the cache is dropped.
                var cmd = new MySqlCommand("INSERT INTO tblAppleMusicPlaylist (Id, Name,Artwork, PlaylistType ,CuratorId, LatestUpdate) VALUES(@playlistId, @playlistName, @artwork, @playlistType, @curatorId, @latestUpdate)", conn);
                cmd.Parameters.AddWithValue("@playlistId", playlist.Id);
                cmd.Parameters.AddWithValue("@playlistName", playlist.Name);
                cmd.Parameters.AddWithValue("@artwork", playlist.Artwork);
                cmd.Parameters.AddWithValue("@playlistType", playlist.PlaylistType);
                cmd.Parameters.AddWithValue("@curatorId", playlist.CuratorId);
                cmd.Parameters.AddWithValue("@latestUpdate", playlist.LatestUpdate);
                await cmd.ExecuteNonQueryAsync().ConfigureAwait(false);
            }

            // Runs only after the insert succeeded, since an exception above leaves the method
            // before this line.
            DropPlaylistsCache();
        }

        /// <summary>
        /// Overwrites the base fields of an existing playlist, including Removed, and always sets
        /// LatestUpdate to the server's current time, ignoring the LatestUpdate value on the
        /// object. Nothing happens to the data if the Id does not exist, but the cache is still
        /// dropped.
        /// </summary>
        public async Task UpdatePlaylistAsync(AppleMusicPlaylist playlist)
        {
            using (var conn = await DatabaseHandler.GetOpenConnectionAsync().ConfigureAwait(false))
            {
                // Per-storefront names and artwork live in another table and are not touched here;
                // SetStorefrontSpecificDataAsync writes them.
                var cmd = new MySqlCommand("UPDATE tblAppleMusicPlaylist " +
                        "SET Name = @playlistName, Artwork = @artwork, " +
                        "PlaylistType = @playlistType, CuratorId = @curatorId, Removed = @playlistRemoved, LatestUpdate = CURRENT_TIMESTAMP " +
                        "WHERE Id = @playlistId", conn);
                cmd.Parameters.AddWithValue("@playlistId", playlist.Id);
                cmd.Parameters.AddWithValue("@playlistName", playlist.Name);
                cmd.Parameters.AddWithValue("@artwork", playlist.Artwork);
                cmd.Parameters.AddWithValue("@playlistType", playlist.PlaylistType);
                cmd.Parameters.AddWithValue("@curatorId", playlist.CuratorId);
                cmd.Parameters.AddWithValue("@playlistRemoved", playlist.Removed);
                await cmd.ExecuteNonQueryAsync().ConfigureAwait(false);
            }

            DropPlaylistsCache();
        }

        /// <summary>
        /// Adds a playlist.
        /// </summary>
        /// <param name="playlist">The Playlist entity.</param>
        public async Task AddOrUpdatePlaylistAsync(AppleMusicPlaylist playlist)
        {
            // Looks the playlist up by Id without a storefront, which finds removed ones too, then
            // inserts or updates. Both branches end by dropping the playlist cache. The lookup and
            // the write use separate connections with no transaction around them.
            var existingPlaylist = await GetPlaylistAsync(playlist.Id).ConfigureAwait(false);

            if (existingPlaylist == null)
            {
                // Doesn't exist in the database yet
                await this.AddPlaylistAsync(playlist);
            }
            else // Exists in the database, update!
            {
                await this.UpdatePlaylistAsync(playlist);
            }
        }

        /// <summary>
        /// Sets the current tracklist for a playlist
        /// </summary>
        public async Task SetPlaylistCurrentTracklistAsync(AppleMusicPlaylist playlist, List<AppleMusicPlaylistTrack> tracks, string storeFront)
        {
            // Replaces the whole current tracklist of one playlist in one storefront inside one
            // transaction: delete all rows for that pair, then insert the new ones, so readers of
            // committed data see either the old list or the new one. Passing null or an empty list
            // commits just the delete, leaving that storefront's tracklist empty. Any failure
            // rolls back and rethrows.
            using (var conn = await DatabaseHandler.GetOpenConnectionAsync().ConfigureAwait(false))
            using (var tran = await conn.BeginTransactionAsync(System.Data.IsolationLevel.ReadUncommitted))
            {
                try
                {
                    // Every command must be given the transaction, or MySQL would run it outside
                    // the transaction and the rollback could not undo it.
                    var cmd = new MySqlCommand("DELETE FROM tblAppleMusicPlaylistTracklist WHERE PlaylistId=@playlistId AND Storefront = @storefront", conn, tran);

                    cmd.Parameters.Add(new MySqlParameter("@playlistId", playlist.Id));
                    cmd.Parameters.Add(new MySqlParameter("@storefront", storeFront));
                    await cmd.ExecuteNonQueryAsync().ConfigureAwait(false);

                    if (tracks != null && tracks.Any())
                    {
                        // All tracks go into one multi-row INSERT, so the statement size grows
                        // with the tracklist length.
                        var insertSql = "INSERT INTO tblAppleMusicPlaylistTracklist (PlaylistId, Storefront, Position, SongId, PreviousPosition, " +
                                        "LatestPositionChange, Added) " +
                                        "VALUES ";
                        var trackList = new List<string>();

                        foreach (var track in tracks)
                        {
                            // Values are written as SQL literals: the playlist Id, the storefront
                            // and the dates are escaped with MySqlHelper.EscapeString and quoted,
                            // Position and SongId are written as numbers, and missing optional
                            // values become the literal NULL.
                            var valuesString = "(" + string.Join(",",
                                "'" + MySqlHelper.EscapeString(playlist.Id) + "'",
                                "'" + MySqlHelper.EscapeString(storeFront) + "'",
                                track.Position,
                                track.SongId,
                                track.PreviousPosition?.ToString() ?? "NULL",
                                track.LatestPositionChange.HasValue ? "'" + MySqlHelper.EscapeString(track.LatestPositionChange.Value.ToString("s", CultureInfo.GetCultureInfo("sv-SE"))) + "'" : "NULL",
                                track.Added.HasValue ? "'" + MySqlHelper.EscapeString(track.Added.Value.ToString("s", CultureInfo.GetCultureInfo("sv-SE"))) + "'" : "NULL"
                            ) + ")";

                            trackList.Add(valuesString);
                        }

                        insertSql += string.Join(",", trackList);
                        var insertCmd = new MySqlCommand(insertSql, conn, tran);
                        await insertCmd.ExecuteNonQueryAsync().ConfigureAwait(false);
                    }

                    // Commit runs only after both the delete and the optional insert finished; an
                    // exception in either goes to the catch.
                    tran.Commit();
                }
                catch (Exception)
                {
                    // Undoes the delete too, so a failed insert leaves the previous tracklist in
                    // place; the exception is rethrown unchanged.
                    tran.Rollback();
                    throw;
                }
            }
        }

        /// <summary>
        /// Appends a dated snapshot of a playlist's tracks in one storefront and then records that
        /// date in the history date table. A null or empty list writes nothing at all, so no date
        /// row is created for that day. The two inserts run on separate connections and not in a
        /// transaction, so a failure in the second leaves track rows without a date row.
        /// </summary>
        public async Task AddPlaylistHistoricTracklistAsync(AppleMusicPlaylist playlist, List<AppleMusicPlaylistTrack> tracks, string storeFront, DateTime date)
        {
            if (tracks == null || !tracks.Any())
            {
                return;
            }

            using (var conn = await DatabaseHandler.GetOpenConnectionAsync().ConfigureAwait(false))
            {
                // {0} is filled by string.Format with the joined value tuples; only the format
                // string is parsed for braces, so braces in the values do no harm.
                var baseSql = "INSERT INTO tblAppleMusicPlaylistTracklistHistory (PlaylistId, Position, SongId, Date, StoreFront) " +
                              "VALUES {0} ";
                var trackList = new List<string>();

                foreach (var track in tracks)
                {
                    // The date is formatted with the sv-SE short date pattern, yyyy-MM-dd, so only
                    // the calendar day of the given DateTime is stored and its time is dropped.
                    var valuesString = "(" + string.Join(",",
                        "'" + MySqlHelper.EscapeString(playlist.Id) + "'",
                        track.Position,
                        track.SongId,
                        "'" + MySqlHelper.EscapeString(date.ToString("d", CultureInfo.GetCultureInfo("sv-SE"))) + "'",
                        "'" + MySqlHelper.EscapeString(storeFront) + "'"
                    ) + ")";

                    trackList.Add(valuesString);
                }

                baseSql = string.Format(baseSql, string.Join(",", trackList));
                var cmd = new MySqlCommand(baseSql, conn);
                await cmd.ExecuteNonQueryAsync().ConfigureAwait(false);
            }

            // Runs after the track rows exist, so a date row never points to a snapshot that was
            // not written.
            await SetPlaylistHistoricTracklistDateAsync(playlist, storeFront, date).ConfigureAwait(false);
        }

        /// <summary>
        /// Upserts the row that marks a snapshot for this playlist, storefront and date. When the
        /// row already exists, only its Timestamp is refreshed to the server time, so writing the
        /// same day twice keeps one row; GetHistoricTrackPositionsAsync reports that Timestamp.
        /// </summary>
        public async Task SetPlaylistHistoricTracklistDateAsync(AppleMusicPlaylist playlist, string storeFront, DateTime date)
        {
            var baseSql = "INSERT INTO tblAppleMusicPlaylistTracklistHistoryDate " +
                          "(PlaylistId, Storefront, Date) " +
                          "VALUES (@playlistId, @storefront, @date) " +
                          "ON DUPLICATE KEY UPDATE Timestamp = CURRENT_TIMESTAMP";

            using (var conn = await DatabaseHandler.GetOpenConnectionAsync().ConfigureAwait(false))
            {
                var cmd = new MySqlCommand(baseSql, conn);
                cmd.Parameters.AddWithValue("@playlistId", playlist.Id);
                cmd.Parameters.AddWithValue("@storefront", storeFront);
                cmd.Parameters.AddWithValue("@date", date);
                await cmd.ExecuteNonQueryAsync().ConfigureAwait(false);
            }
        }


        /// <summary>
        /// Groups the snapshot dates of one playlist by storefront. Because rows come newest first
        /// and are appended in order, each list is sorted newest to oldest. Storefront keys are
        /// used as stored, with case-sensitive keys, and an unknown playlist gives an empty
        /// dictionary.
        /// </summary>
        public async Task<Dictionary<string, List<DateTime>>> GetPlaylistHistoricTracklistDatesAsync(string playlistId)
        {
            var playlistDatesPerStorefront = new Dictionary<string, List<DateTime>>();
            using (var conn = await DatabaseHandler.GetOpenReadOnlyConnectionAsync().ConfigureAwait(false))
            {
                var cmd = new MySqlCommand(@"SELECT Storefront, Date FROM tblAppleMusicPlaylistTracklistHistoryDate
                                            WHERE PlaylistId = @playlistId ORDER BY Date DESC", conn);
                cmd.Parameters.AddWithValue("@playlistId", playlistId);

                using (var reader = await cmd.ExecuteReaderAsync())
                {
                    while (await reader.ReadAsync())
                    {
                        var storefront = reader.GetString("Storefront");
                        var date = reader.GetUtcDateTime("Date");

                        if (!playlistDatesPerStorefront.ContainsKey(storefront))
                        {
                            playlistDatesPerStorefront.Add(storefront, new List<DateTime>());
                        }

                        playlistDatesPerStorefront[storefront].Add(date);
                    }
                }
            }
            return playlistDatesPerStorefront;
        }

        /// <summary>
        /// Reads the tracks of one snapshot, identified by playlist, storefront and date. The song
        /// join is a LEFT JOIN, so tracks whose song data is missing still come back with their Id
        /// and position and empty song fields; numeric fields then take the fallback 0. No ORDER BY
        /// is given, so callers that need position order must sort.
        /// </summary>
        public async Task<List<AppleMusicPlaylistSong>> GetPlaylistHistoricTracklistAsync(string playlistId, string storefront, DateTime date)
        {
            var tracklist = new List<AppleMusicPlaylistSong>();
            using (var conn = await DatabaseHandler.GetOpenReadOnlyConnectionAsync().ConfigureAwait(false))
            {
                var cmd = new MySqlCommand(@"SELECT Position, h.SongId, s.Name, s.ArtistId, s.ArtistName, s.AlbumId, s.ArtworkUrl, 
                                            s.ComposerName, s.TrackNumber, s.Duration, s.DiscNumber, s.Storefront, s.ISRC 
                                            FROM tblAppleMusicPlaylistTracklistHistory AS h
                                            LEFT JOIN tblAppleMusicSong AS s ON s.Id = h.SongId AND s.Storefront = @storefront
                                            WHERE PlaylistID = @playlistId AND Date = @date AND h.Storefront = @storefront", conn);
                cmd.Parameters.AddWithValue("@playlistId", playlistId);
                cmd.Parameters.AddWithValue("@storefront", storefront);
                cmd.Parameters.AddWithValue("@date", date);

                using (var reader = await cmd.ExecuteReaderAsync())
                {
                    while (await reader.ReadAsync())
                    {
                        var track = new AppleMusicPlaylistSong
                        {
                            Id = reader.GetLong("SongId"),
                            AlbumId = reader.GetLongOrFallback("AlbumId", 0),
                            ArtistId = reader.GetLongOrFallback("ArtistId", 0),
                            ArtistName = reader.GetString("ArtistName"),
                            ArtworkUrl = reader.GetString("ArtworkUrl"),
                            ComposerName = reader.GetString("ComposerName"),
                            DiscNumber = reader.GetIntOrFallback("DiscNumber", 0),
                            Duration = reader.GetIntOrFallback("Duration", 0),
                            ISRC = reader.GetString("ISRC"),
                            Name = reader.GetString("Name"),
                            Position = reader.GetIntOrFallback("Position", 0),
                            TrackNumber = reader.GetIntOrFallback("TrackNumber", 0),
                            Storefront = reader.GetString("Storefront")
                        };

                        tracklist.Add(track);
                    }
                }
            }

            return tracklist;
        }

        /// <summary>
        /// Reads the current tracklist of one playlist in one storefront, ordered by position, with
        /// song and album details where present. Song and album are left-joined, so tracks without
        /// song data are still returned, and the album release date is taken from the album in the
        /// same storefront as the song.
        /// </summary>
        public async Task<List<AppleMusicPlaylistSong>> GetPlaylistCurrentTracklistAsync(string playlistId, string storefront)
        {
            var tracklist = new List<AppleMusicPlaylistSong>();
            using (var conn = await DatabaseHandler.GetOpenReadOnlyConnectionAsync().ConfigureAwait(false))
            {
                var cmd = new MySqlCommand(@"SELECT Position, h.SongId, s.Name, s.ArtistId, s.ArtistName, s.AlbumId, s.ArtworkUrl, 
                                            s.ComposerName, s.TrackNumber, s.Duration, s.DiscNumber, s.Storefront, s.ISRC, s.ReleaseDate,
                                            h.PreviousPosition, h.LatestPositionChange, h.Added, a.ReleaseDate as albumReleaseDate
                                            FROM tblAppleMusicPlaylistTracklist AS h
                                            LEFT JOIN tblAppleMusicSong AS s ON s.Id = h.SongId AND s.Storefront = @storefront
                                            LEFT JOIN tblAppleMusicAlbum AS a ON a.Id = s.AlbumId AND a.Storefront = s.Storefront
                                            WHERE PlaylistID = @playlistId AND h.Storefront = @storefront
                                            ORDER BY Position ASC", conn);
                cmd.Parameters.AddWithValue("@playlistId", playlistId);
                cmd.Parameters.AddWithValue("@storefront", storefront);

                using (var reader = await cmd.ExecuteReaderAsync())
                {
                    while (await reader.ReadAsync())
                    {
                        var track = new AppleMusicPlaylistSong
                        {
                            Id = reader.GetLong("SongId"),
                            AlbumId = reader.GetLongOrFallback("AlbumId", 0),
                            ArtistId = reader.GetLongOrFallback("ArtistId", 0),
                            ArtistName = reader.GetString("ArtistName"),
                            ArtworkUrl = reader.GetString("ArtworkUrl"),
                            ComposerName = reader.GetString("ComposerName"),
                            DiscNumber = reader.GetIntOrFallback("DiscNumber", 0),
                            Duration = reader.GetIntOrFallback("Duration", 0),
                            ISRC = reader.GetString("ISRC"),
                            Name = reader.GetString("Name"),
                            Position = reader.GetIntOrFallback("Position", 0),
                            TrackNumber = reader.GetIntOrFallback("TrackNumber", 0),
                            Storefront = reader.GetString("Storefront"),
                            PreviousPosition = reader.GetIntOrDefault("PreviousPosition"),
                            LatestPositionChange = reader.GetDateTimeOrDefault("LatestPositionChange"),
                            Added = reader.GetUtcDateTimeOrDefault("Added"),
                            ReleaseDate = reader.GetDateTimeOrDefault("ReleaseDate"),
                            AlbumReleaseDate = reader.GetDateTimeOrDefault("albumReleaseDate")
                        };

                        tracklist.Add(track);
                    }
                }
            }

            return tracklist;
        }

        /// <summary>
        /// Finds every song Id in current tracklists that has no song row for the storefront it
        /// appears in, grouped by storefront so song details can be fetched per storefront. The
        /// GROUP BY keeps each song and storefront pair once.
        /// </summary>
        public async Task<Dictionary<string, List<long>>> GetSongIdsWithoutInformationByStorefrontAsync()
        {
            var songIdsByStorefront = new Dictionary<string, List<long>>();
            using (var conn = await DatabaseHandler.GetOpenReadOnlyConnectionAsync().ConfigureAwait(false))
            {
                using (var cmd = new MySqlCommand(@"SELECT h.SongId, h.Storefront FROM tblAppleMusicPlaylistTracklist AS h 
                                            LEFT JOIN tblAppleMusicSong AS s ON s.Id = h.SongId AND s.Storefront = h.storefront
                                            WHERE s.Id IS NULL GROUP BY h.SongId, h.Storefront", conn))
                {
                    using (var reader = await cmd.ExecuteReaderAsync())
                    {
                        while (await reader.ReadAsync())
                        {
                            // Columns are read by position, matching the order in the SELECT: song
                            // Id first, storefront second.
                            var songId = reader.GetInt64(0);
                            var storefront = reader.GetString(1);

                            // Rows with a blank storefront are skipped; the rest are lowercased so
                            // "US" and "us" fall into one list.
                            if (!string.IsNullOrWhiteSpace(storefront))
                            {
                                storefront = storefront.ToLowerInvariant();
                                if (!songIdsByStorefront.ContainsKey(storefront))
                                {
                                    songIdsByStorefront.Add(storefront, new List<long>());
                                }
                                songIdsByStorefront[storefront].Add(songId);
                            }
                        }
                    }
                }
            }
            return songIdsByStorefront;
        }

        /// <summary>
        /// Returns playlists whose curator is not a Buzz user in the AppleCurator category,
        /// including curators with no Buzz user at all, and whose newest history date is missing or
        /// earlier than the given date. These are the playlists that still lack a snapshot for that
        /// date; removed playlists are not excluded.
        /// </summary>
        public async Task<List<AppleMusicPlaylist>> GetNonAppleCuratedPlaylistWithoutTracklistAsync(DateTime currentTracklistDate, string storefront = null)
        {
            var playlists = new List<AppleMusicPlaylist>();
            using (var conn = await DatabaseHandler.GetOpenReadOnlyConnectionAsync().ConfigureAwait(false))
            {
                // BuzzUser.Username is cast to a string to match the curator Id. The history
                // subquery reduces each playlist to its newest snapshot date across all
                // storefronts, so a snapshot in any storefront counts.
                var cmd = new MySqlCommand($@"SELECT {PlaylistDatabaseFields} FROM tblAppleMusicPlaylist p
                                        LEFT JOIN tblAppleMusicPlaylistStorefrontData AS ps ON p.Id = ps.playlistId AND ps.storefront=@storefront
                                        LEFT JOIN tblAppleMusicCurator AS c ON p.CuratorId = c.Id
                                        LEFT JOIN (SELECT CAST(Username AS char(20)) AS Username, CategoryId FROM BuzzUser WHERE MusicServiceId = @appleMusicServiceId) AS u ON p.CuratorId = u.Username
                                        LEFT JOIN (SELECT PlaylistId, MAX(Date) AS LatestDate FROM tblAppleMusicPlaylistTracklistHistoryDate GROUP BY PlaylistId) h ON p.Id = h.PlaylistId
                                        WHERE (u.CategoryId IS NULL OR u.CategoryId <> @appleCuratorBuzzCategory) AND (h.LatestDate IS NULL OR h.LatestDate < @latestDate) "
                                        , conn);

                cmd.Parameters.AddWithValue("@appleMusicServiceId", (int)MusicService.AppleMusic);
                cmd.Parameters.AddWithValue("@storefront", storefront);
                cmd.Parameters.AddWithValue("@latestDate", currentTracklistDate);
                cmd.Parameters.AddWithValue("@appleCuratorBuzzCategory", (int)StaticBuzzCategory.AppleCurator);

                using (var reader = await cmd.ExecuteReaderAsync())
                {
                    while (await reader.ReadAsync())
                    {
                        var playlist = AppleMusicPlaylistManager.BuildPlaylistFromDb<AppleMusicPlaylist>(reader);
                        playlists.Add(playlist);
                    }
                }
            }
            return playlists;
        }

        /// <summary>
        /// Lists playlists in whose history a song with the given ISRC has appeared, one entry per
        /// playlist with one occurrence per storefront. With excludeCurrentPlaylists, the LEFT JOIN
        /// to the current tracklist with "t.PlaylistId IS NULL" keeps only history rows whose song
        /// is no longer in that playlist's current tracklist for the same storefront. Rows are
        /// ordered by the newest appearance, oldest first.
        /// </summary>
        public async Task<IEnumerable<AppleMusicPreviousPlaylist>> GetPreviousPlaylistsAsync(string isrc, bool excludeCurrentPlaylists, string storefront = null)
        {
            var previousPlaylists = new List<AppleMusicPreviousPlaylist>();
            var sqlBuilder = new StringBuilder();
            if (excludeCurrentPlaylists)
            {
                sqlBuilder.Append($@"select {PlaylistDatabaseFields}, h.Storefront, MIN(Date) as FirstDate, MAX(DATE) as LatestDate
                                        FROM tblAppleMusicPlaylist AS p
                                        LEFT JOIN tblAppleMusicPlaylistStorefrontData AS ps ON p.Id = ps.playlistId ");

                if (!string.IsNullOrWhiteSpace(storefront))
                {
                    // The storefront and ISRC are placed into the SQL text through ToSingleString
                    // rather than bound as parameters.
                    sqlBuilder.Append($"AND ps.storefront = '{storefront.ToSingleString()}' ");
                }
                else
                {
                    // Comparing with "= NULL" is never true in SQL, so with no storefront no ps
                    // row joins and COALESCE supplies the base name and artwork.
                    sqlBuilder.Append("AND ps.storefront = NULL ");
                }
                sqlBuilder.Append($@"LEFT JOIN tblAppleMusicCurator AS c ON p.CuratorId = c.Id
                                        INNER JOIN tblAppleMusicPlaylistTracklistHistory AS h ON p.Id = h.PlaylistId
                                        INNER JOIN tblAppleMusicSong AS s ON h.SongId = s.Id AND h.StoreFront = s.Storefront
                                        LEFT JOIN tblAppleMusicPlaylistTracklist AS t ON h.PlaylistId = t.PlaylistId AND h.StoreFront = t.Storefront AND h.SongId = t.SongId
                                        WHERE s.ISRC = '{isrc.ToSingleString()}' AND t.PlaylistId IS NULL 
                                        GROUP BY h.PlaylistId, h.Storefront ORDER BY LatestDate");
            }
            else
            {
                sqlBuilder.Append($@"select {PlaylistDatabaseFields}, h.Storefront, MIN(Date) as FirstDate, MAX(DATE) as LatestDate
                                        FROM tblAppleMusicPlaylist AS p
                                        LEFT JOIN tblAppleMusicPlaylistStorefrontData AS ps ON p.Id = ps.playlistId ");

                if (!string.IsNullOrWhiteSpace(storefront))
                {
                    sqlBuilder.Append($"AND ps.storefront = '{storefront.ToSingleString()}' ");
                }
                else
                {
                    sqlBuilder.Append("AND ps.storefront = NULL ");
                }
                sqlBuilder.Append($@"LEFT JOIN tblAppleMusicCurator AS c ON p.CuratorId = c.Id
                                        INNER JOIN tblAppleMusicPlaylistTracklistHistory AS h ON p.Id = h.PlaylistId
                                        INNER JOIN tblAppleMusicSong AS s ON h.SongId = s.Id AND h.StoreFront = s.Storefront
                                        WHERE s.ISRC = '{isrc.ToSingleString()}' 
                                        GROUP BY h.PlaylistId, h.Storefront ORDER BY LatestDate");
            }

            using (var conn = await DatabaseHandler.GetOpenReadOnlyConnectionAsync().ConfigureAwait(false))
            {
                var cmd = new MySqlCommand(sqlBuilder.ToString(), conn);
                using (var reader = await cmd.ExecuteReaderAsync())
                {
                    while (await reader.ReadAsync())
                    {
                        // Every row is mapped as a full playlist, but only the first object for
                        // each Id is kept; later rows just add a storefront occurrence to it. Ids
                        // are compared case-sensitively here, unlike GetPlaylistsWithTrackAsync.
                        var playlistFromDb =
                            AppleMusicPlaylistManager.BuildPlaylistFromDb<AppleMusicPreviousPlaylist>(reader);
                        var playlist = previousPlaylists.FirstOrDefault(p =>
                                p.Id.Equals(playlistFromDb.Id, StringComparison.InvariantCulture));
                        if (playlist == null)
                        {
                            playlist = playlistFromDb;
                            playlistFromDb.Countries = new List<AppleMusicPreviousTracklistOccurance>();
                            previousPlaylists.Add(playlist);
                        }

                        var storefrontFromDb = reader.GetString("Storefront");
                        DateTime latestDate = reader.GetDateTime("LatestDate");
                        DateTime earliestDate = reader.GetDateTime("FirstDate");
                        // Counts the span from first to last appearance, both days included, not
                        // the number of days present: a song seen first and last on the same day
                        // gives 1, and one seen on days 9 days apart gives 10 even if it was
                        // absent in between.
                        int daysInPlaylist = (latestDate - earliestDate).Days + 1;

                        playlist.Countries.Add(new AppleMusicPreviousTracklistOccurance
                        {
                            Storefront = storefrontFromDb,
                            DaysInPlaylist = daysInPlaylist,
                            LatestDate = latestDate,
                            EarliestDate = earliestDate
                        });

                    }
                }
            }

            return previousPlaylists;
        }

        /// <summary>
        /// Returns one row per snapshot date in the inclusive range, newest first, with the song's
        /// position, the snapshot's recorded Timestamp and the size of the tracklist on that day.
        /// </summary>
        public async Task<List<AppleMusicHistoricTracklistPosition>> GetHistoricTrackPositionsAsync(string playlistId, string isrc, string storefront, DateTime startDate, DateTime endDate)
        {
            var trackPositions = new List<AppleMusicHistoricTracklistPosition>();

            using (var conn = await DatabaseHandler.GetOpenReadOnlyConnectionAsync().ConfigureAwait(false))
            {
                // The self-join on h2 pairs the song's row with every track of the same snapshot,
                // so COUNT(h2.SongId) is that snapshot's track count. If several songs share the
                // ISRC, their rows fall into one group and the position comes from one of them.
                var cmd = new MySqlCommand(@"SELECT h.Position, d.Timestamp, COUNT(h2.SongId) AS TrackCount
                                            FROM tblAppleMusicPlaylistTracklistHistory AS h
                                            INNER JOIN tblAppleMusicSong AS s ON h.SongId = s.Id AND h.StoreFront = s.Storefront
                                            INNER JOIN tblAppleMusicPlaylistTracklistHistoryDate AS d ON h.playlistId = d.playlistId AND h.date = d.date AND d.Storefront = h.Storefront
                                            INNER JOIN tblAppleMusicPlaylistTracklistHistory AS h2 ON h2.PlaylistId = h.playlistId AND h2.Date = h.Date AND h2.StoreFront = h.Storefront
                                            WHERE s.ISRC = @isrc AND h.PlaylistId = @playlistId AND h.Storefront = @storefront AND h.date BETWEEN @startDate AND @endDate
                                            GROUP BY s.isrc, h.date
                                            ORDER BY h.Date DESC", conn);
                cmd.Parameters.AddWithValue("@isrc", isrc);
                cmd.Parameters.AddWithValue("@storefront", storefront);
                cmd.Parameters.AddWithValue("@playlistId", playlistId);
                cmd.Parameters.AddWithValue("@startDate", startDate);
                cmd.Parameters.AddWithValue("@endDate", endDate);

                using (var reader = await cmd.ExecuteReaderAsync())
                {
                    while (await reader.ReadAsync())
                    {
                        var trackPosition = new AppleMusicHistoricTracklistPosition
                        {
                            Position = reader.GetInt32("Position"),
                            Date = reader.GetDateTime("Timestamp"),
                            TotalTracks = reader.GetInt32("TrackCount")
                        };
                        trackPositions.Add(trackPosition);
                    }
                }
            }

            return trackPositions;
        }

        /// <summary>
        /// For each playlist Id in the list, finds the first date a song with the given ISRC
        /// appeared in each storefront and its position on that date, mapped by Dapper onto
        /// AppleMusicHistoricTrackSummary by column name.
        /// </summary>
        public async Task<IEnumerable<AppleMusicHistoricTrackSummary>> GetHistoricTrackSummariesAsync(string isrc, IEnumerable<string> playlistIds, string storefront = null)
        {
            // Returns early on an empty Id list, which also keeps Aggregate below from throwing on
            // an empty sequence.
            if (!playlistIds.Any())
            {
                return Enumerable.Empty<AppleMusicHistoricTrackSummary>();
            }

            using (var conn = await DatabaseHandler.GetOpenReadOnlyConnectionAsync().ConfigureAwait(false))
            {
                var sqlBuilder = new StringBuilder();
                // The Ids are joined into one comma-separated string and then passed through
                // ToCommaSeparated before being placed in the IN clause; the ISRC is passed
                // through the same method and compared with "=".
                var playlistsCommaSeparated = playlistIds.Aggregate((a, b) => a + "," + b).ToCommaSeparated();
                var isrcCommaSeparated = isrc.ToCommaSeparated();

                // The inner query finds, per playlist and storefront, the earliest snapshot date
                // holding the ISRC; the outer query joins back on that date to read the position
                // held then.
                sqlBuilder.Append(
                    $@"SELECT h.PlaylistId, h.Storefront, hi.earliestDate as EarliestDate, h.Position as EarliestPosition, s.Isrc
                      FROM tblAppleMusicPlaylistTracklistHistory AS h
                      INNER JOIN (
                        SELECT h.playlistId, h.storefront, MIN(date) as earliestDate
                        FROM tblAppleMusicPlaylistTracklistHistory AS h
                       INNER JOIN tblAppleMusicSong AS s ON h.SongId = s.Id AND h.Storefront = s.Storefront
                      WHERE s.isrc = {isrcCommaSeparated} ");


                // The storefront condition is added only when one is given; the parameter object
                // always includes storefront, and Dapper binds it only when the SQL names it.
                if (!string.IsNullOrWhiteSpace(storefront))
                {
                    sqlBuilder.Append(" AND h.Storefront = @storefront ");
                }

                sqlBuilder.Append(
                    $@"GROUP BY h.playlistId, h.storefront
                      ) AS hi ON hi.playlistId = h.PlaylistId AND hi.storefront = h.storefront AND hi.earliestDate = h.date
                      INNER JOIN tblAppleMusicSong AS s ON h.SongId = s.Id AND h.Storefront = s.Storefront
                      WHERE h.PlaylistId IN ({playlistsCommaSeparated}) AND s.isrc = {isrcCommaSeparated}
                      GROUP BY h.PlaylistId, h.Storefront");

                var cmd = sqlBuilder.ToString();
                // DateToUtc is applied to the mapped rows before they are returned.
                return (await conn.QueryAsync<AppleMusicHistoricTrackSummary>(cmd, new { storefront })).DateToUtc();
            }
        }

        /// <summary>
        /// Gets the earliest position for each storefront for a specific playlist and track that we know off
        /// </summary>
        /// <param name="playlistId">The playlist id</param>
        /// <param name="storefront">A storefront id</param>
        public async Task<List<AppleMusicHistoricTrackSummary>> GetHistoricTrackSummariesForPlaylistAsync(
            string playlistId, string storefront)
        {
            // For every song in the current tracklist of one playlist and storefront, finds the
            // earliest snapshot date and the position on that date, one result per ISRC. The
            // result's PlaylistId and Storefront are filled from the arguments, not from the row.
            var results = new List<AppleMusicHistoricTrackSummary>();
            using (var conn = await DatabaseHandler.GetOpenReadOnlyConnectionAsync().ConfigureAwait(false))
            {
                // The subquery groups the playlist's current songs by ISRC and takes the earliest
                // history date for each; the outer query joins back on playlist, storefront, date
                // and song to read the position then.
                var sql =
                    @"SELECT s.isrc, h.Storefront, hi.earliestDate, h.Position FROM tblAppleMusicPlaylistTracklistHistory AS h
                                INNER JOIN(
                                  SELECT tl.playlistId, tl.songId, tl.storefront, MIN(date) as earliestDate
                                  FROM tblAppleMusicPlaylistTracklist AS tl
                                  INNER JOIN tblAppleMusicSong AS s ON tl.SongId = s.Id AND tl.Storefront = s.Storefront
                                  INNER JOIN tblAppleMusicPlaylistTracklistHistory AS h ON h.playlistId = tl.playlistId AND h.storefront = tl.storefront AND h.songId = s.id
                                  WHERE tl.PlaylistId = @playlistId AND tl.Storefront = @storefront
                                  GROUP BY tl.playlistId, s.isrc, tl.storefront) AS hi
                                ON hi.playlistId = h.PlaylistId AND hi.storefront = h.storefront AND hi.earliestDate = h.date AND hi.songId = h.songId
                                INNER JOIN tblAppleMusicSong AS s ON h.SongId = s.Id AND h.Storefront = s.Storefront
                                GROUP BY s.isrc, h.Storefront";

                using (var cmd = new MySqlCommand(sql, conn))
                {
                    cmd.Parameters.AddWithValue("@playlistId", playlistId);
                    cmd.Parameters.AddWithValue("@storefront", storefront);

                    using (var reader = await cmd.ExecuteReaderAsync())
                    {
                        while (await reader.ReadAsync())
                        {
                            var isrc = reader.GetString("Isrc");
                            var date = reader.GetUtcDateTime("EarliestDate");
                            var position = reader.GetInt32("position");

                            results.Add(new AppleMusicHistoricTrackSummary
                            {
                                PlaylistId = playlistId,
                                Isrc = isrc,
                                Storefront = storefront,
                                EarliestDate = date,
                                EarliestPosition = position
                            });
                        }
                    }
                }
            }

            return results;
        }

        /// <summary>
        /// Gets the historic tracklist dates stored for the given date.
        /// </summary>
        public List<AppleMusicHistoricTrackListDate> GetHistoricTrackListsForDateAsync(DateTime currentUtcDate)
        {
            // Runs synchronously and returns every history date row whose Date equals the given
            // value, using the table named by the TableName attribute on
            // AppleMusicHistoricTrackListDate. A DateTime with a time part matches only rows
            // stored with that exact time.
            return PetaPoco.Business.PetaPocoRepository.ReadOnlyInstance.Fetch<AppleMusicHistoricTrackListDate>("WHERE Date=@0", currentUtcDate);
        }

        /// <summary>
        /// Upserts the storefront-specific name and artwork of a playlist; a second call for the
        /// same playlist and storefront replaces both values. These rows are what
        /// PlaylistDatabaseFields prefers over the base columns. A playlist without artwork stores
        /// NULL for it.
        /// </summary>
        public async Task SetStorefrontSpecificDataAsync(string storefront, PlaylistData playlist)
        {
            using (var conn = await DatabaseHandler.GetOpenConnectionAsync().ConfigureAwait(false))
            {
                const string sql =
                    "INSERT INTO tblAppleMusicPlaylistStorefrontData (PlaylistId, Storefront, Name, Artwork) " +
                    "VALUES (@playlistId, @storefront, @name, @artwork) " +
                    "ON DUPLICATE KEY UPDATE Name=@name, Artwork = @artwork";
                using (var cmd = new MySqlCommand(sql, conn))
                {
                    cmd.Parameters.AddWithValue("@playlistId", playlist.id);
                    cmd.Parameters.AddWithValue("@storefront", storefront);
                    cmd.Parameters.AddWithValue("@name", playlist.attributes.name);
                    cmd.Parameters.AddWithValue("@artwork", playlist.attributes.artwork?.url);
                    await cmd.ExecuteNonQueryAsync();
                }
            }
        }


        /// <summary>
        /// Row type for the history date table, filled by PetaPoco from the columns of the same
        /// names.
        /// </summary>
        [PetaPoco.TableName("tblAppleMusicPlaylistTracklistHistoryDate")]
        public class AppleMusicHistoricTrackListDate
        {
            public string Storefront { get; set; }
            public string PlaylistId { get; set; }
            public DateTime Date { get; set; }
        }

        /// <summary>
        /// Result of GetPlaylistsWithTrackAsync: one page of playlists holding the song, the
        /// storefronts seen, and the Ids of the returned playlists.
        /// </summary>
        public class AppleMusicPlaylistWithTrackData
        {
            public PaginatedContent<AppleMusicPlaylistWithTrack> Playlists { get; set; }
            public IEnumerable<string> Storefronts { get; set; }
            public IEnumerable<string> PlaylistsId { get; set; }
        }
    }
}
