/*
 * Reads and writes tracked Spotify playlists and their tracks, artists, albums, follower counts
 * and stream summaries in a MySQL database, and serves playlist track lists through a distributed
 * cache. Most writes build one multi-row INSERT IGNORE statement from escaped inline values, some
 * of them inside a transaction per call. Reads open a read-only connection per call and map rows
 * by column name through reader extension helpers. Most listing queries share one filter: a
 * playlist counts only if Removed is 0 and it has no row in the ignore table for the Spotify music
 * service. Several playlist listings then pass their results to a FillStreamsAndSummaryAsync
 * overload, which batch-loads stream and follower summaries by playlist id and attaches them to
 * each playlist.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using MoreLinq;
using MySql.Data.MySqlClient;
using PetaPoco.Business;
using Polly;
using Sony.Norraro.Contracts.Abstractions;
using Sony.Norraro.Contracts.Definitions;
using Sony.Norraro.Contracts.Entities;
using Sony.Norraro.Database;
using Sony.Norraro.DistributedCaching;
using Sony.Norraro.Playlists.Models;
using Sony.Norraro.Playlists.Spotify.Model;
using Sony.Norraro.SpotifyWebAPI.Model;
using Sony.Norraro.Utility;
using Sony.Norraro.Utility.Extensions;

namespace Sony.Norraro.Playlists.Spotify
{
    /// <summary>
    /// Holds no mutable state of its own. Each call opens its own connection or goes through the
    /// shared PetaPoco repository. The only state shared between calls is the cached track list per
    /// playlist: SetSpotifyTrackList clears it and GetTrackListAsync fills it.
    /// </summary>
    public class SpotifyPlaylistManager
    {
        /// <summary>
        /// Turns a market code into the region codes that appear as Market values in the stream
        /// summary table. Every market-filtered query here takes its region list from it.
        /// </summary>
        private readonly IApplicationInstanceManager _applicationInstanceManager;
        /// <summary>
        /// Reads and writes stored track lists and audio features. This class only adds cache
        /// handling around the track list calls.
        /// </summary>
        private readonly SpotifyPlaylistFactory _playlistFactory;
        /// <summary>
        /// Holds one track list per playlist, under the key built by GetTrackListCacheKey.
        /// </summary>
        private readonly DistributedCacheHandler _distributedCacheHandler;

        public SpotifyPlaylistManager(IApplicationInstanceManager applicationInstanceManager,
            SpotifyPlaylistFactory playlistFactory, DistributedCacheHandler distributedCacheHandler)
        {
            _applicationInstanceManager = applicationInstanceManager;
            _playlistFactory = playlistFactory;
            _distributedCacheHandler = distributedCacheHandler;
        }

        /// <summary>
        /// Writes all references in one bulk insert through the shared repository. An empty list
        /// skips the database entirely. The list itself must not be null, because Any() is called
        /// on it.
        /// </summary>
        public async Task AddSpotifyPlaylistsForTrackingAsync(List<SpotifyPlaylistTrackingReference> spotifyPlaylists)
        {
            if (spotifyPlaylists.Any())
            {
                await PetaPocoRepository.Instance.BulkInsertAsync(spotifyPlaylists);
            }
        }

        public void AddPlaylist(SpotifyPlaylist spotifyPlaylist)
        {
            // Derives PlaylistId from PlaylistUri before the insert, so callers only need to set
            // the URI. Any PlaylistId already on the object is overwritten.
            SetPlaylistId(spotifyPlaylist);
            PetaPocoRepository.Instance.Db.Insert(spotifyPlaylist);
        }

        public void AddOrUpdateSpotifyPlaylist(SpotifyPlaylist spotifyPlaylist)
        {
            // The lookup uses the PlaylistId already on the object, not one derived from the URI.
            // An object whose PlaylistId is unset or stale therefore finds no row and takes the
            // insert path, even if a row with that URI exists.
            var playlist = GetPlaylistById(spotifyPlaylist.PlaylistId);
            if (playlist == null)
            {
                AddPlaylist(spotifyPlaylist);
            }
            else
            {
                UpdatePlaylist(spotifyPlaylist);
            }
        }

        public void UpdatePlaylist(SpotifyPlaylist spotifyPlaylist)
        {
            SetPlaylistId(spotifyPlaylist);
            // The update runs under the MySQL retry policy, so a failure the policy handles is
            // retried. The insert in AddPlaylist has no such wrapper.
            FaultHandlingPolicy.MySqlRetryPolicy.Execute(() =>
                PetaPocoRepository.Instance.Update(spotifyPlaylist));
        }

        public void UpdatePlaylistTracksInfo(SpotifyPlaylist spotifyPlaylist)
        {
            // Writes only the four named columns and leaves every other stored column as it is. No
            // id is derived here, so the object must already carry the key the repository updates
            // by.
            PetaPocoRepository.Instance.Update(spotifyPlaylist, new List<string>
            {
                "TrackCount", "Duration", "TrackLatestAdded", "UpdateDate"
            });
        }

        public async Task DeletePlaylistByIdAsync(string playlistId)
        {
            using (var conn = await DatabaseHandler.GetOpenConnectionAsync())
            {
                // Soft delete: Removed is set to 1 and the row stays. Queries here that filter on
                // Removed=0 stop returning it, but GetPlaylist and GetPlaylistById still find it.
                var deleteQuery = new MySqlCommand($"UPDATE tblSpotifyPlaylist SET Removed=1 WHERE playlistId=@playlistId", conn);
                deleteQuery.Parameters.Add(new MySqlParameter("@playlistId", playlistId));
                await deleteQuery.ExecuteNonQueryAsync();
            }
        }

        public SpotifyPlaylist GetPlaylist(string playlistUri)
        {
            // The argument is passed as the primary key value of SpotifyPlaylist, not matched
            // against the PlaylistId column. The result is null when no row has that key.
            return PetaPocoRepository.ReadOnlyInstance.SingleOrDefault<SpotifyPlaylist>(playlistUri);
        }

        public SpotifyPlaylist GetPlaylistById(string playlistId)
        {
            // Matches the PlaylistId column and ignores the Removed flag. The result is null when
            // no row matches.
            return PetaPocoRepository.ReadOnlyInstance
                .SingleOrDefaultWithSql<SpotifyPlaylist>("WHERE PlaylistId=@0", playlistId);
        }

        public List<SpotifyPlaylist> GetPlaylistsByIds(IEnumerable<string> playlistIds)
        {
            // The sequence is passed as a named argument, and PetaPoco expands an enumerable
            // argument into one parameter per element inside the IN list.
            return PetaPocoRepository.ReadOnlyInstance
                .Fetch<SpotifyPlaylist>("WHERE PlaylistId IN (@PlaylistIds)", new { PlaylistIds = playlistIds });
        }

        public List<SpotifyPlaylist> GetPlaylists(IEnumerable<string> playlistIds)
        {
            // Same query and expansion as GetPlaylistsByIds; only the casing of the argument name
            // differs.
            return PetaPocoRepository.ReadOnlyInstance
                .Fetch<SpotifyPlaylist>("WHERE PlaylistId IN (@playlistIds)", new { playlistIds });
        }

        public List<SpotifyPlaylist> GetPlaylistsForUser(string spotifyUsername)
        {
            return PetaPocoRepository.ReadOnlyInstance
                .Fetch<SpotifyPlaylist>("WHERE User=@0", spotifyUsername);
        }

        public List<SpotifyPlaylist> GetPlaylistsForUsers(List<string> spotifyUsernames)
        {
            // The username list is expanded into the IN clause the same way as the id lists above.
            return PetaPocoRepository.ReadOnlyInstance
                .Fetch<SpotifyPlaylist>("WHERE User IN (@usernames)", new { usernames = spotifyUsernames });
        }

        public List<SpotifyPlaylist> GetAllPlaylists()
        {
            // The left join to the ignore table, filtered to Spotify, keeps only playlists with no
            // ignore row (ip.playlistId IS NULL). The ignore table is matched on the playlist URI,
            // not the id. The same anti-join appears in most queries below.
            return PetaPocoRepository.ReadOnlyInstance
                .Fetch<SpotifyPlaylist>(
                    "SELECT p.* FROM tblSpotifyPlaylist AS p LEFT JOIN tblPlaylistIgnoredPlaylist AS ip ON ip.playlistId=p.playlistUri AND ip.musicServiceId=@spotifyMusicServiceId WHERE p.Removed=0 AND ip.playlistId IS NULL",
                    new {spotifyMusicServiceId = (int)MusicService.Spotify});
        }

        private void SetPlaylistId(SpotifyPlaylist spotifyPlaylist)
        {
            //extract playlist id from uri
            var spotifyLink = new SpotifyLink(spotifyPlaylist.PlaylistUri);
            // SpotifyLink parses the URI, and the extracted id is written back onto the object
            // passed in, so the caller's instance changes.
            var playlistId = spotifyLink.ExtractPlaylistID();
            spotifyPlaylist.PlaylistId = playlistId;
        }

        public async Task SetSpotifyTrackList(string playlistId, List<UpdatePlaylistTrack> tracks)
        {
            // The cache entry is removed only after the factory write finishes. A later
            // GetTrackListAsync then reloads the new list. If the write throws, the removal is
            // skipped and the old cached list remains.
            await _playlistFactory.SetSpotifyTrackList(playlistId, tracks);
            _distributedCacheHandler.Remove(GetTrackListCacheKey(playlistId));
        }

        public async Task AddOrUpdateSpotifyTracksAsync(List<GeneralSpotifyTrack> tracks)
        {
            // Null and empty inputs return before any SQL is built.
            if (tracks == null || !tracks.Any())
            {
                return;
            }

            // {0} is filled with the joined value tuples below. On a duplicate key only Popularity
            // and ISRC are refreshed; the stored Name and Duration are kept.
            var sql = "INSERT IGNORE INTO tblSpotifyTrack2 (TrackId, Name, Duration, ISRC, Popularity) VALUES {0} " +
                      "ON DUPLICATE KEY UPDATE Popularity = VALUES(Popularity), ISRC = VALUES(isrc) ";

            var inserts = new List<string>();
            // Tracks with a blank id are dropped, and DistinctBy keeps the first track per id.
            // This keeps any key from appearing twice in the one statement.
            foreach (var track in tracks.Where(t => !string.IsNullOrWhiteSpace(t.Id)).DistinctBy(t => t.Id))
            {
                var isrc = track.Isrc;
                // A blank ISRC becomes an unquoted SQL null rather than a quoted empty string, so
                // ISRC lookups never match it. A non-blank one is escaped and wrapped in quotes.
                isrc = !string.IsNullOrWhiteSpace(isrc) ? $"'{MySqlHelper.EscapeString(isrc)}'" : "null";
                // Id and Name are escaped and quoted. Duration and Popularity go in unquoted
                // through their string form, so a tuple reads like ('id','name',215000,null,42).
                var insert = "(" + string.Join(",", $"'{MySqlHelper.EscapeString(track.Id)}'", 
                                 $"'{MySqlHelper.EscapeString(track.Name)}'",
                                 track.Duration, isrc, 
                                 track.Popularity) + ")";
                inserts.Add(insert);
            }

            sql = string.Format(sql, string.Join(",", inserts));

            // Each retry attempt opens a new connection and reruns the whole statement. Errors are
            // logged and then rethrown, so the retry policy still sees them and can decide whether
            // to retry.
            await FaultHandlingPolicy.MySqlRetryPolicyAsync.ExecuteAsync(async () =>
            {
                using (var conn = await DatabaseHandler.GetOpenConnectionAsync())
                {
                    try
                    {
                        using (var cmd = new MySqlCommand(sql, conn))
                        {
                            await cmd.ExecuteNonQueryAsync();
                        }
                    }
                    catch (Exception e)
                    {
                        ErrorLogging.ErrorLoggingManager.Instance.LogError(e);
                        throw;
                    }
                }
            });
        }

        /// <summary>
        /// Tracks and their links are stored in a fixed order. First the track rows are written.
        /// Next, artist links are added where none exist yet. The stored artist order is then read
        /// back, and tracks whose order differs get their links rewritten. Album links come last.
        /// Artist and album rows themselves are written only by AddSpotifyArtistsAsync and
        /// AddSpotifyAlbumsAsync.
        /// </summary>
        public async Task AddSpotifyTracksWithConnectionsAsync(List<GeneralSpotifyTrack> tracks)
        {
            // Unlike AddOrUpdateSpotifyTracksAsync, this method has no null check, so tracks must
            // not be null.
            if (!tracks.Any())
            {
                return;
            }
            
            await AddOrUpdateSpotifyTracksAsync(tracks);
            // Uses INSERT IGNORE, so after this call a track that had no links holds exactly the
            // incoming order, while a track that already had links keeps its old ones.
            await AddSpotifyTrackArtistConnectionsAsync(tracks);
            // Reading back after the insert makes freshly linked tracks compare equal. Only tracks
            // whose older stored order disagrees with the incoming list get rewritten.
            var trackIdToArtistOrder = await GetSpotifyTrackArtistConnectionsAsync(tracks);
            // ToList runs the lazy comparison once, so the Any check and the later rewrite see the
            // same set.
            var updatedArtistConnections = GetChangedTrackArtistConnections(tracks, trackIdToArtistOrder).ToList();
            if (updatedArtistConnections.Any())
            {
                await AddOrUpdateSpotifyTrackArtistConnectionsAsync(updatedArtistConnections);
            }
            await AddSpotifyTrackAlbumConnectionsAsync(tracks);
        }

        /// <summary>
        /// Lazily yields each track whose incoming artist ids differ from the stored order. A track
        /// with no stored links gets a null from GetValueOrDefault and so counts as changed.
        /// </summary>
        private IEnumerable<GeneralSpotifyTrack> GetChangedTrackArtistConnections(List<GeneralSpotifyTrack> tracks,
            Dictionary<string, List<string>> existingTrackArtistConnections)
        {
            foreach (var track in tracks)
            {
                var existingArtistOrder = existingTrackArtistConnections.GetValueOrDefault(track.Id);
                if (AreArtistsDifferent(track.Artists, existingArtistOrder))
                {
                    yield return track;
                }
            }
        }

        /// <summary>
        /// Compares the two artist lists position by position, so order matters. Incoming [A, B]
        /// against stored [A, B] is equal. Against [B, A] it differs, and against [A] it differs by
        /// count.
        /// </summary>
        private bool AreArtistsDifferent(List<UpdatePlaylistArtist> trackArtists, List<string> existingArtistOrder)
        {
            // A null on either side counts as a change. A track with no artists that gets here is
            // then skipped by the Artists?.Any() filter in the rewrite method.
            if (trackArtists == null || existingArtistOrder == null)
            {
                return true;
            }
            
            if (trackArtists.Count != existingArtistOrder.Count)
            {
                return true;
            }

            for (var i = 0; i < trackArtists.Count; i++)
            {
                if (trackArtists[i].Id != existingArtistOrder[i])
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Maps each track id to its stored artist ids. Tracks without stored links get no key.
        /// </summary>
        private async Task<Dictionary<string, List<string>>> GetSpotifyTrackArtistConnectionsAsync(List<GeneralSpotifyTrack> tracks)
        {
            var trackArtists = new Dictionary<string, List<string>>();

            using (var conn = await DatabaseHandler.GetOpenReadOnlyConnectionAsync())
            {
                // Only the text and the reader of this command are used; ids are inlined instead
                // of bound as parameters.
                var sqlCommand = (DbCommand) conn.CreateCommand();
                var trackValues = string.Join(",", tracks.Select(t => $"'{MySqlHelper.EscapeString(t.Id)}'"));
                sqlCommand.CommandText =
                    $"SELECT TrackId, ArtistId FROM tblSpotifyTrackArtist WHERE TrackId IN ({trackValues}) ORDER BY TrackId, ArtistOrder ";

                using (var sqlReader = await sqlCommand.ExecuteReaderAsync())
                {
                    while (await sqlReader.ReadAsync())
                    {
                        var trackId = sqlReader.GetString(0);
                        var artistId = sqlReader.GetString(1);
                        // The first row for a track creates its list; later rows for the same
                        // track append to it in ArtistOrder.
                        var trackArtist = trackArtists.GetValueOrDefault(trackId);
                        if (trackArtist != null)
                        {
                            trackArtist.Add(artistId);
                        }
                        else
                        {
                            trackArtists.Add(trackId, new List<string>{artistId});
                        }
                    }
                }
            }

            return trackArtists;
        }

        public async Task<Dictionary<string, string>> GetTrackIdFromISRCAsync(List<string> trackIsrcs)
        {
            // The case-insensitive comparer lets callers look up an ISRC in any letter case. The
            // query's GROUP BY ISRC returns one row per ISRC value. When several tracks share an
            // ISRC, only one of their track ids is returned.
            Dictionary<string, string> isrcTrackIdMapping = new Dictionary<string, string>(StringComparer.InvariantCultureIgnoreCase);
            using (var conn = await DatabaseHandler.GetOpenReadOnlyConnectionAsync())
            {
                // A null ISRC is sent as an empty quoted string, which keeps the IN list well
                // formed. Stored ISRCs are never empty strings, because the track upsert writes
                // null for blank ones.
                var trackIds = string.Join(",", trackIsrcs.Select(t => $"'{MySqlHelper.EscapeString(t ?? string.Empty)}'"));
                var query = new MySqlCommand($"SELECT ISRC, trackID FROM tblSpotifyTrack2 WHERE ISRC IN ({trackIds}) GROUP BY ISRC", conn);
                using (var reader = await query.ExecuteReaderAsync())
                {
                    while (await reader.ReadAsync())
                    {
                        isrcTrackIdMapping.Add(reader.GetString(0), reader.GetString(1));
                    }
                }
            }

            return isrcTrackIdMapping;
        }

        /// <summary>
        /// Unlike GetTrackIdFromISRCAsync, this method binds real parameters through
        /// AddInParameters, and its dictionary uses the default case-sensitive comparer. GROUP BY
        /// TrackId yields one row per id, so each key is added once.
        /// </summary>
        public async Task<Dictionary<string, string>> GetIsrcFromTrackIdAsync(IEnumerable<string> trackIds)
        {
            var isrcTrackIdMapping = new Dictionary<string, string>();
            using (var conn = await DatabaseHandler.GetOpenReadOnlyConnectionAsync())
            {
                // The command is created with empty text first, because AddInParameters must
                // attach the parameters to it before the text that names them is set.
                var query = new MySqlCommand(string.Empty, conn);
                query.CommandText = $"SELECT trackId, ISRC FROM tblSpotifyTrack2 WHERE TrackId IN ({AddInParameters(query, "trackId", trackIds)}) GROUP BY TrackId";
                using (var reader = await query.ExecuteReaderAsync())
                {
                    while (await reader.ReadAsync())
                    {
                        var trackId = reader.GetString(0);
                        var isrc = reader.GetString(1);
                        isrcTrackIdMapping.Add(trackId, isrc);
                    }
                }
            }

            return isrcTrackIdMapping;
        }

        private static string AddInParameters(MySqlCommand command, string prefix, IEnumerable<string> values)
        {
            var names = new List<string>();
            foreach (var value in values)
            {
                var name = $"@{prefix}{names.Count}";
                command.Parameters.AddWithValue(name, value);
                names.Add(name);
            }

            return string.Join(",", names);
        }

        public async Task SaveAudioFeaturesForTracksAsync(IEnumerable<TrackAudioFeature> audioFeatures)
        {
            // Passes straight through to the factory; nothing here is cached or invalidated.
            await _playlistFactory.SaveAudioFeaturesForTracksAsync(audioFeatures);
        }

        /// <summary>
        /// Inserts all artists in one statement. INSERT IGNORE skips artists whose key already
        /// exists, so a stored name is never replaced. The list is not deduplicated first, but
        /// repeated ids in one statement are also skipped by INSERT IGNORE.
        /// </summary>
        public async Task AddSpotifyArtistsAsync(List<UpdatePlaylistArtist> artists)
        {
            if (artists == null || !artists.Any())
            {
                return;
            }

            var sql = "INSERT IGNORE INTO tblSpotifyArtist (ArtistId, Name) VALUES ";
            // Each artist becomes an ('id','name') tuple with both values escaped.
            var tracks = artists.Select(a => "(" + string.Join(",", $"'{MySqlHelper.EscapeString(a.Id)}'",
                                                      $"'{MySqlHelper.EscapeString(a.Name)}'")
                                                  + ")").ToList();

            sql += string.Join(",", tracks);
            
            using (var conn = await DatabaseHandler.GetOpenConnectionAsync())
            {
                // The transaction covers this single statement: on any error it is rolled back and
                // the exception rethrown to the caller.
                using (var tran = await conn.BeginTransactionAsync())
                {
                    try
                    {
                        using (var cmd = new MySqlCommand(sql, conn, tran))
                        {
                            await cmd.ExecuteNonQueryAsync();
                        }
                        tran.Commit();
                    }
                    catch (Exception e)
                    {
                        tran.Rollback();
                        throw;
                    }
                }
                // The connection is closed explicitly before the using block disposes it.
                await conn.CloseAsync();
            }


        }

        /// <summary>
        /// Inserts a (track, artist, position) link row for each artist of each track, where the
        /// position is the artist's index from ItemIndex. INSERT IGNORE leaves existing links as
        /// they are. A changed order is handled afterwards by
        /// AddOrUpdateSpotifyTrackArtistConnectionsAsync.
        /// </summary>
        private async Task AddSpotifyTrackArtistConnectionsAsync(List<GeneralSpotifyTrack> trackItems)
        {
            // Tracks with a null or empty artist list are skipped, and DistinctBy keeps the first
            // occurrence of each track id.
            var tracks = trackItems.Where(t => t.Artists?.Any() == true).DistinctBy(t => t.Id).ToList();
            if (!tracks.Any())
            {
                return;
            }
            
            var sql = "INSERT IGNORE INTO tblSpotifyTrackArtist (TrackId, ArtistId, ArtistOrder) VALUES ";
            var inserts = new List<string>();

            foreach (var track in tracks)
            {
                inserts.AddRange(track.Artists.ItemIndex().Select(a => "(" + string.Join(",", $"'{MySqlHelper.EscapeString(track.Id)}'",
                                                                              $"'{MySqlHelper.EscapeString(a.Item.Id)}'",
                                                                              a.Index) + ")"));
            }

            sql += string.Join(",", inserts);

            // Runs as one statement without an explicit transaction, unlike the artist and album
            // inserts.
            using (var conn = await DatabaseHandler.GetOpenConnectionAsync())
            {
                    using (var cmd = new MySqlCommand(sql, conn))
                    {
                        await cmd.ExecuteNonQueryAsync();
                    }
            }
        }

        /// <summary>
        /// Rewrites the artist links of each track: all of its links are deleted, then the current
        /// list is inserted. Each track gets its own transaction, so a failure rolls back only that
        /// track's delete, while tracks handled earlier in the loop stay committed. All tracks
        /// share one connection.
        /// </summary>
        private async Task AddOrUpdateSpotifyTrackArtistConnectionsAsync(List<GeneralSpotifyTrack> trackItems)
        {
            var tracks = trackItems.Where(t => t.Artists?.Any() == true).DistinctBy(t => t.Id).ToList();
            if (!tracks.Any())
            {
                return;
            }

            using (var conn = await DatabaseHandler.GetOpenConnectionAsync())
            {
                foreach (var trackItem in tracks)
                {
                    {
                        using (var tran = await conn.BeginTransactionAsync())
                        {
                            try
                            {
                                // The delete binds the id as a parameter, while the insert below
                                // uses escaped inline values.
                                using (var delCmd = new MySqlCommand("DELETE FROM tblSpotifyTrackArtist WHERE TrackId=@trackId", conn, tran))
                                {
                                    delCmd.Parameters.AddWithValue("@trackId", trackItem.Id);
                                    await delCmd.ExecuteNonQueryAsync();
                                }

                                // The delete just removed every row for this track, so INSERT
                                // IGNORE skips only repeated artist ids within the new list
                                // itself.
                                var sql = "INSERT IGNORE INTO tblSpotifyTrackArtist (TrackId, ArtistId, ArtistOrder) VALUES ";
                                var inserts = new List<string>();
                                inserts.AddRange(trackItem.Artists.ItemIndex().Select(artist => "(" + string.Join(",", $"'{MySqlHelper.EscapeString(trackItem.Id)}'",
                                                                                              $"'{MySqlHelper.EscapeString(artist.Item.Id)}'",
                                                                                              artist.Index) + ")"));
                                sql += string.Join(",", inserts);

                                using (var insertCmd = new MySqlCommand(sql, conn, tran))
                                {
                                    await insertCmd.ExecuteNonQueryAsync();
                                }
                                
                                // Committing here, inside the loop, makes each track's
                                // delete-and-insert visible before the next track starts.
                                tran.Commit();
                            }
                            catch (Exception e)
                            {
                                tran.Rollback();
                                throw;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Same pattern as AddSpotifyArtistsAsync: one INSERT IGNORE statement in a transaction.
        /// Existing albums keep their stored name and type, and albums repeated in the list are
        /// skipped by INSERT IGNORE.
        /// </summary>
        public async Task AddSpotifyAlbumsAsync(List<UpdatePlaylistAlbum> albums)
        {
            if (albums == null || !albums.Any())
            {
                return;
            }

            var sql = "INSERT IGNORE INTO tblSpotifyAlbum (AlbumId, Name, AlbumType) VALUES ";
            // Id, Name and AlbumType are all escaped and quoted.
            var tracks = albums.Select(a => "(" + string.Join(",", $"'{MySqlHelper.EscapeString(a.Id)}'",
                                                      $"'{MySqlHelper.EscapeString(a.Name)}'",
                                                      $"'{MySqlHelper.EscapeString(a.AlbumType)}'") + ")").ToList();
            sql += string.Join(",", tracks);

            using (var conn = await DatabaseHandler.GetOpenConnectionAsync())
            {
                using (var tran = await conn.BeginTransactionAsync())
                {
                    try
                    {
                        using (var cmd = new MySqlCommand(sql, conn, tran))
                        {
                            await cmd.ExecuteNonQueryAsync();
                        }
                        tran.Commit();
                    }
                    catch (Exception e)
                    {
                        tran.Rollback();
                        throw;
                    }
                }
                await conn.CloseAsync();
            }
        }

        /// <summary>
        /// Links each track to its album with the track's AlbumIndex as TrackPosition. INSERT
        /// IGNORE keeps an existing link row unchanged, even if the position differs.
        /// </summary>
        private async Task AddSpotifyTrackAlbumConnectionsAsync(List<GeneralSpotifyTrack> trackItems)
        {
            // Only tracks with a non-blank album id are linked, and DistinctBy keeps the first
            // track per id.
            var tracks = trackItems.Where(t => !string.IsNullOrWhiteSpace(t.Album?.Id)).DistinctBy(t => t.Id).ToList();
            if (!tracks.Any())
            {
                return;
            }

            var sql = "INSERT IGNORE INTO tblSpotifyTrackAlbum (TrackId, AlbumId, TrackPosition) VALUES ";
            // AlbumIndex is inserted unquoted through its string form, unlike the escaped, quoted
            // ids.
            var inserts = tracks.Select(t => "(" + string.Join(",", $"'{MySqlHelper.EscapeString(t.Id)}'",
                                                 $"'{MySqlHelper.EscapeString(t.Album.Id)}'",
                                                 t.AlbumIndex) + ")").ToList();

            sql += string.Join(",", inserts);

            using (var conn = await DatabaseHandler.GetOpenConnectionAsync())
            {
                using (var tran = await conn.BeginTransactionAsync())
                {
                    try
                    {
                        using (var cmd = new MySqlCommand(sql, conn, tran))
                        {
                            await cmd.ExecuteNonQueryAsync();
                        }
                        tran.Commit();
                    }
                    catch (Exception e)
                    {
                        tran.Rollback();
                        throw;
                    }
                }
                await conn.CloseAsync();
            }
        }

        /// <summary>
        /// Returns live, non-ignored playlists whose UpdateDate falls on the calendar day of date.
        /// Date() drops the time in SQL and date.Date drops it in C#, so any update time within
        /// that day matches.
        /// </summary>
        public async Task<List<PlaylistUpdateReference>> GetUpdatedPlaylistsAsync(DateTime date)
        {
            List<PlaylistUpdateReference> updatedUris = new List<PlaylistUpdateReference>();
            using (var conn = await DatabaseHandler.GetOpenReadOnlyConnectionAsync())
            {
                var sqlCommand = conn.CreateCommand();
                sqlCommand.CommandText =
                    "SELECT p.PlaylistId, p.SaveTracklist FROM tblSpotifyPlaylist AS p LEFT JOIN tblPlaylistIgnoredPlaylist AS ip ON ip.playlistId=p.playlistUri AND ip.musicServiceId=@spotifyMusicServiceId WHERE p.removed = 0 AND ip.playlistId IS NULL AND Date(p.UpdateDate) = @date";
                // Only the day part is bound, so the time of day in the argument has no effect on
                // the result.
                sqlCommand.Parameters.AddWithValue("@date", date.Date);
                sqlCommand.Parameters.AddWithValue("@spotifyMusicServiceId", MusicService.Spotify);

                using (var sqlReader = await sqlCommand.ExecuteReaderAsync())
                {
                    while (await sqlReader.ReadAsync())
                    {
                        // SaveTracklist is read with GetBoolean, so the column must not be null
                        // for any returned row.
                        updatedUris.Add(new PlaylistUpdateReference
                        {
                            PlaylistId = sqlReader.GetString(0),
                            SaveTracklist = sqlReader.GetBoolean(1)
                        });
                    }
                }
            }

            return updatedUris;
        }

        /// <summary>
        /// Same filter as GetUpdatedPlaylistsAsync, but for days strictly before date. Together the
        /// two methods split playlists with a non-null UpdateDate at that day; rows with a null
        /// UpdateDate match neither.
        /// </summary>
        public async Task<List<PlaylistUpdateReference>> GetNotUpdatedPlaylistsAsync(DateTime date)
        {
            List<PlaylistUpdateReference> updatedUris = new List<PlaylistUpdateReference>();
            using (var conn = await DatabaseHandler.GetOpenReadOnlyConnectionAsync())
            {
                var sqlCommand = conn.CreateCommand();
                sqlCommand.CommandText =
                    "SELECT p.PlaylistId, p.SaveTracklist FROM tblSpotifyPlaylist AS p LEFT JOIN tblPlaylistIgnoredPlaylist AS ip ON ip.playlistId=p.playlistUri AND ip.musicServiceId=@spotifyMusicServiceId WHERE p.removed = 0 AND ip.playlistId IS NULL AND Date(p.UpdateDate) < @date";

                sqlCommand.Parameters.AddWithValue("@date", date.Date);
                sqlCommand.Parameters.AddWithValue("@spotifyMusicServiceId", MusicService.Spotify);
                

                using (var sqlReader = await sqlCommand.ExecuteReaderAsync())
                {
                    while (await sqlReader.ReadAsync())
                    {
                        updatedUris.Add(new PlaylistUpdateReference
                        {
                            PlaylistId = sqlReader.GetString(0),
                            SaveTracklist = sqlReader.GetBoolean(1)
                        });
                    }
                }
            }

            return updatedUris;
        }

        /// <summary>
        /// Returns the ids of every live, non-ignored playlist, using the same anti-join as
        /// GetAllPlaylists.
        /// </summary>
        public async Task<List<string>> GetAllPlaylistIdsAsync()
        {
            List<string> playlistIds = new List<string>();
            using (var conn = await DatabaseHandler.GetOpenReadOnlyConnectionAsync())
            {
                var sqlCommand = conn.CreateCommand();
                sqlCommand.CommandText =
                    "SELECT p.PlaylistId FROM tblSpotifyPlaylist AS p LEFT JOIN tblPlaylistIgnoredPlaylist AS ip ON ip.playlistId=p.playlistUri AND ip.musicServiceId=@spotifyMusicServiceId WHERE p.Removed=0 AND ip.playlistId IS NULL";
                sqlCommand.Parameters.AddWithValue("@spotifyMusicServiceId", MusicService.Spotify);

                using (var sqlReader = await sqlCommand.ExecuteReaderAsync())
                {
                    while (await sqlReader.ReadAsync())
                    {
                        playlistIds.Add(sqlReader.GetString(0));
                    }
                }
            }

            return playlistIds;
        }

        public async Task<List<UpdatePlaylistTrack>> GetTrackListAsync(string playlistId)
        {
            var cacheKey = GetTrackListCacheKey(playlistId);
            // Cache-aside read. Only a null from the cache counts as a miss. On a miss the factory
            // result is stored under the same key and returned.
            var result = _distributedCacheHandler.GetList<UpdatePlaylistTrack>(cacheKey);
            if (result == null)
            {
                result = await _playlistFactory.GetTrackListAsync(playlistId);
                _distributedCacheHandler.PutList(cacheKey, result);
            }

            return result;
        }

        /// <summary>
        /// The key is the class name plus the playlist id; id abc gives
        /// "SpotifyPlaylistManager:abc". SetSpotifyTrackList removes the same key when the list
        /// changes.
        /// </summary>
        private string GetTrackListCacheKey(string playlistId)
        {
            return $"{nameof(SpotifyPlaylistManager)}:{playlistId}";
        }

        /// <summary>
        /// The joins produce one row per track per linked artist. Rows are sorted by playlist index
        /// and then artist order. The first row for a position builds the item with its track,
        /// album and audio-feature fields. Each later row for the same position only appends
        /// another artist, so ArtistName holds the first artist and Artists holds them all in
        /// order.
        /// </summary>
        public async Task<IEnumerable<TracklistItem>> GetTrackListWithDataByIdAsync(string playlistId)
        {
            var tracklistItems = new Dictionary<int, TracklistItem>();
            using (var conn = await DatabaseHandler.GetOpenReadOnlyConnectionAsync())
            {
                var query =
                    new MySqlCommand(
                        "SELECT tl.PlaylistIndex, tl.Added, tl.EarliestAdded, t.TrackId, t.Name As trackName, a.Name as ArtistName, a.ArtistId,  t.ISRC, alb.AlbumId, alb.Name AS albumName, alb.upc, t.Popularity, t.Danceability, t.Energy, t.`Key`, t.Loudness, t.Mode, t.Speechiness, t.Acousticness, t.Instrumentalness, t.Liveness, t.Valence, t.Tempo FROM tblSpotifyPlaylistTrackList2 tl LEFT JOIN tblSpotifyTrack2 t ON tl.TrackId = t.TrackId LEFT JOIN tblSpotifyTrackArtist ta ON t.TrackId = ta.TrackId LEFT JOIN tblSpotifyArtist a ON ta.ArtistId = a.ArtistId LEFT JOIN tblSpotifyTrackAlbum talb ON t.TrackId = talb.TrackId LEFT JOIN tblSpotifyAlbum alb ON talb.AlbumId = alb.AlbumId WHERE tl.PlaylistId = @playlistId GROUP BY tl.PlaylistIndex, tl.Added, tl.EarliestAdded, t.TrackId, t.Name, a.Name, a.ArtistId,  t.ISRC, alb.AlbumId, alb.Name, t.Popularity, t.Danceability, t.Energy, t.`Key`, t.Loudness, t.Mode, t.Speechiness, t.Acousticness, t.Instrumentalness, t.Liveness, t.Valence, t.Tempo ORDER BY PlaylistIndex ASC, ta.ArtistOrder ASC",
                        conn);
                query.Parameters.AddWithValue("@playlistId", playlistId);
                using (var reader = await query.ExecuteReaderAsync())
                {
                    while (await reader.ReadAsync())
                    {
                        // PlaylistIndex is the grouping key; GetInt32 needs it to be non-null.
                        var position = reader.GetInt32(0);
                        // A missing key yields null, which marks the first row seen for this
                        // playlist position.
                        var tracklistItem = tracklistItems.GetValueOrDefault(position);
                        if (tracklistItem == null)
                        {
                            tracklistItem = new TracklistItem();
                            tracklistItem.Position = position;
                            tracklistItem.Added = reader.GetUtcDateTimeOrDefault("Added");
                            tracklistItem.EarliestAdded = reader.GetUtcDateTimeOrDefault("EarliestAdded");

                            tracklistItem.TrackId = reader.GetString("TrackId");
                            tracklistItem.TrackName = reader.GetString("TrackName");

                            tracklistItem.ArtistName = reader.GetString("ArtistName");
                            var artistId = reader.GetString("ArtistId");

                            tracklistItem.ISRC = reader.GetString("ISRC");

                            tracklistItem.AlbumId = reader.GetString("AlbumId");
                            tracklistItem.AlbumUpc = reader.GetString("upc");
                            tracklistItem.AlbumName = reader.GetString("AlbumName");

                            tracklistItem.Popularity = reader.GetIntOrDefault("Popularity");
                            tracklistItem.Danceability = reader.GetFloatOrDefault("Danceability");
                            tracklistItem.Energy = reader.GetFloatOrDefault("Energy");
                            tracklistItem.AudioKey = reader.GetIntOrDefault("Key");
                            tracklistItem.Loudness = reader.GetFloatOrDefault("Loudness");
                            tracklistItem.AudioMode = reader.GetIntOrDefault("Mode");
                            tracklistItem.Speechiness = reader.GetFloatOrDefault("Speechiness");
                            tracklistItem.Acousticness = reader.GetFloatOrDefault("Acousticness");
                            tracklistItem.Instrumentalness = reader.GetFloatOrDefault("Instrumentalness");
                            tracklistItem.Liveness = reader.GetFloatOrDefault("Liveness");
                            tracklistItem.Valence = reader.GetFloatOrDefault("Valence");
                            tracklistItem.Tempo = reader.GetFloatOrDefault("Tempo");

                            // The artist URI is rebuilt from the stored id through SpotifyLink; no
                            // URI is read from the database.
                            tracklistItem.Artists.Add(new SpotifyArtistReferenceViewModel
                            {
                                Name = tracklistItem.ArtistName,
                                Uri = SpotifyLink.FromArtistId(artistId).Uri
                            });
                            tracklistItems.Add(position, tracklistItem);
                        }
                        else
                        {
                            var artistName = reader.GetString("ArtistName");
                            var artistId = reader.GetString("ArtistId");
                            tracklistItem.Artists.Add(new SpotifyArtistReferenceViewModel
                            {
                                Name = artistName,
                                Uri = SpotifyLink.FromArtistId(artistId).Uri
                            });
                        }
                    }
                }
            }

            // ToArray materialises the items before the connection is disposed.
            return tracklistItems.Select(p => p.Value).ToArray();
        }

        /// <summary>
        /// Lists a user's live, non-ignored playlists, one row per URI, with follower columns and
        /// summed stream figures, highest 28-day streams first. With a market, the query is
        /// replaced by one that limits the summary join to the market's regions. That join stays a
        /// left join, so playlists with no stream rows in those regions are still returned, with
        /// null sums.
        /// </summary>
        public async Task<IEnumerable<SpotifyPlaylistWithStreams>> GetPlaylistsForUserAsync(string user, string market, int? offset = null, int? limit = null)
        {
            var playlists = new List<SpotifyPlaylistWithStreams>();
            var applicationRegions = new List<string>();
            if (!string.IsNullOrWhiteSpace(market))
            {
                // A blank market leaves the region list empty, which keeps the unfiltered query.
                applicationRegions = _applicationInstanceManager.GetApplicationRegions(market);
            }

            using (var conn = await DatabaseHandler.GetOpenReadOnlyConnectionAsync())
            {
                var playlistFields = GetPlaylistWithStreamsDatabaseFields();
                
                var sql =
                    $"SELECT {playlistFields}" +
                    $" FROM tblSpotifyPlaylistFollowers AS f" +
                    $" RIGHT JOIN tblSpotifyPlaylist AS p ON p.PlaylistId = f.PlaylistId " +
                    $" LEFT JOIN tblSpotifyPlaylistStreamSummary AS s ON s.PlaylistId = p.PlaylistId " +
                    $" LEFT JOIN tblPlaylistIgnoredPlaylist AS ip ON ip.playlistId = p.playlistUri AND ip.musicServiceId = @spotifyMusicServiceId" +
                    $" WHERE p.User = @user AND p.removed = 0 AND ip.playlistId IS NULL GROUP BY p.PlaylistUri" +
                    $" ORDER BY Streams28Days DESC";
                
                // Offset and limit are applied by AddLimitIfNeeded. The region branch below
                // replaces the whole text, so it applies them again.
                sql = sql.AddLimitIfNeeded(offset, limit);
                
                var query = new MySqlCommand(sql, conn);
                
                if (applicationRegions.Any())
                {
                    query.CommandText = $"SELECT {playlistFields}" +
                                        $" FROM tblSpotifyPlaylistFollowers AS f" +
                                        $" RIGHT JOIN tblSpotifyPlaylist AS p ON p.PlaylistId = f.PlaylistId " +
                                        $" LEFT JOIN tblSpotifyPlaylistStreamSummary AS s ON s.PlaylistId = p.PlaylistId AND s.Market IN (@market) " +
                                        $" LEFT JOIN tblPlaylistIgnoredPlaylist AS ip ON ip.playlistId = p.playlistUri AND ip.musicServiceId = @spotifyMusicServiceId" +
                                        $" WHERE p.User = @user AND p.removed = 0 AND ip.playlistId IS NULL GROUP BY p.PlaylistUri" +
                                        $" ORDER BY Streams28Days DESC";
                    // The region codes are escaped and inlined as literals in place of the @market
                    // token, so no @market parameter is ever bound here.
                    query.CommandText = query.CommandText.Replace("@market", string.Join(", ", applicationRegions.Select(p => $"'{MySqlHelper.EscapeString(p)}'")));
                    query.CommandText = query.CommandText.AddLimitIfNeeded(offset, limit);
                }

                query.Parameters.AddWithValue("@spotifyMusicServiceId", MusicService.Spotify);
                query.Parameters.AddWithValue("@user", user);
                using (var reader = await query.ExecuteReaderAsync())
                {
                    while (await reader.ReadAsync())
                    {
                        var playlistWithStreams = BuildSpotifyPlaylistWithStreams(reader);
                        playlists.Add(playlistWithStreams);
                    }
                }
            }

            return playlists;
        }

        /// <summary>
        /// Finds live, non-ignored playlists that contain any track with the given ISRC, one row
        /// per playlist URI, paged by offset and limit. SQL_CALC_FOUND_ROWS lets a later
        /// FOUND_ROWS() on the same connection return the total without the LIMIT, and that total
        /// fills Pagination.Total.
        /// </summary>
        public async Task<PaginatedContent<SpotifyPlaylistWithTrackData>> GetPlaylistsWithTrackAsync(string isrc, string market, int limit, int offset)
        {
            var playlists = new PaginatedContent<SpotifyPlaylistWithTrackData>();
            
            var applicationRegions = new List<string>();
            if (!string.IsNullOrWhiteSpace(market))
            {
                applicationRegions = _applicationInstanceManager.GetApplicationRegions(market);
            }

            using (var conn = await DatabaseHandler.GetOpenReadOnlyConnectionAsync())
            {
                var playlistFields = GetPlaylistWithStreamsDatabaseFields();
                if (applicationRegions.Any())
                {
                    // With regions, market-restricted sums are selected beside the all-market
                    // sums. Both come from the same joined summary rows, so BuildMarketStreamInfo
                    // can read both from one row.
                    playlistFields = $"{playlistFields}, {GetPlaylistWithMarketSpecificStreamsDatabaseFields(applicationRegions)}";
                }
                var sql = "SELECT SQL_CALC_FOUND_ROWS " + playlistFields
                                                        + ", tl.PlaylistIndex, tl.Added, tl.EarliestAdded, bu.username as buzzUsername, bu.displayname as buzzDisplayName, bu.CategoryID as buzzCategoryId, bu.CountryCode as buzzCountryCode, bc.name as buzzCategoryName " +
                                                        " FROM tblSpotifyPlaylist AS p " +
                                                        " LEFT JOIN tblSpotifyPlaylistStreamSummary AS s ON s.PlaylistId = p.PlaylistId " +
                                                        " LEFT JOIN tblSpotifyPlaylistFollowers AS f ON f.PlaylistId = p.PlaylistId " +
                                                        " INNER JOIN tblSpotifyPlaylistTrackList2 as tl ON tl.PlaylistId = p.PlaylistId" +
                                                        " INNER JOIN tblSpotifyTrack2 AS t ON tl.TrackId=t.TrackId" +
                                                        " LEFT JOIN BuzzUser AS bu ON p.User = bu.Username AND bu.ServiceType = @buzzSpotifyServiceType " +
                                                        " LEFT JOIN BuzzCategory AS bc ON bu.CategoryID = bc.Id " +
                                                        " LEFT JOIN tblPlaylistIgnoredPlaylist AS ip ON ip.playlistId=p.playlistUri AND ip.musicServiceId=@spotifyMusicServiceId" +
                                                        " WHERE t.Isrc = @isrc AND p.Removed = 0 AND ip.PlaylistId IS NULL GROUP BY p.PlaylistUri ORDER BY Streams28Days DESC, p.playlistUri " +
                                                        " LIMIT @offset, @limit ";
                
                
                
                using (var cmd = new MySqlCommand(sql, conn))
                {
                    cmd.Parameters.AddWithValue("@spotifyMusicServiceId", MusicService.Spotify);
                    cmd.Parameters.AddWithValue("@buzzSpotifyServiceType", ServiceType.Spotify);
                    cmd.Parameters.AddWithValue("@isrc", isrc);
                    cmd.Parameters.AddWithValue("@limit", limit);
                    cmd.Parameters.AddWithValue("@offset", offset);
                        
                    using (var reader = await cmd.ExecuteReaderAsync())
                    {
                        while (await reader.ReadAsync())
                        {
                            var playlistWithTrack = new SpotifyPlaylistWithTrackData();
                            playlistWithTrack.Playlist = BuildSpotifyPlaylistWithStreams(reader);
                            playlistWithTrack.TracklistItem = new PlaylistTrackListItemSummary()
                            {
                                Position = reader.GetInt32("playlistIndex"),
                                Added = reader.GetUtcDateTimeOrDefault("added"),
                                EarliestAdded = reader.GetUtcDateTimeOrDefault("earliestAdded")
                            };
                            playlistWithTrack.BuzzUser = new SpotifyPlaylistBuzzItem
                            {
                                BuzzUsername = reader.GetString("buzzUsername"),
                                BuzzDisplayName = reader.GetString("buzzDisplayName"),
                                BuzzCategoryId = reader.GetIntOrDefault("buzzCategoryId"),
                                BuzzCategoryName = reader.GetString("buzzCategoryName"),
                                BuzzCountryCode = reader.GetString("buzzCountryCode")
                            };
                            if (applicationRegions.Any())
                            {
                                // The market columns exist only when the region fields were added
                                // to the SELECT, so they are read only in that case.
                                playlistWithTrack.MarketPlaylistStreams = BuildMarketStreamInfo(reader);
                            }
                            
                            playlists.Items.Add(playlistWithTrack);
                        }
                    }
                }

                // Must run on the same connection after the paged query has been read, or
                // FOUND_ROWS no longer refers to it.
                using (var countCmd = new MySqlCommand("Select FOUND_ROWS()", conn))
                {
                    // FOUND_ROWS comes back as a 64-bit value: it is unboxed as long and then
                    // narrowed to int for Pagination.
                    var resultCount = (long) await countCmd.ExecuteScalarAsync();
                    playlists.Pagination = new Pagination
                    {
                        Limit = limit,
                        Offset = offset,
                        Total = (int) resultCount
                    };
                }
            }

            // Stream and follower summaries are loaded again in bulk by playlist id, using the
            // market's region filter, and attached to each item.
            playlists.Items = await FillStreamsAndSummaryAsync(market, playlists.Items);

            return playlists;
        }

        public async Task<List<SpotifyPlaylistWithoutTrackData>> GetPlaylistsAsync(List<string> playlistIds, string market)
        {
            var playlists = new List<SpotifyPlaylistWithoutTrackData>();
            // An empty id list returns at once, which also avoids building an empty IN list.
            if (!playlistIds.Any())
            {
                return playlists;
            }
            
            var applicationRegions = new List<string>();
            if (!string.IsNullOrWhiteSpace(market))
            {
                applicationRegions = _applicationInstanceManager.GetApplicationRegions(market);
            }
            
            using (var conn = await DatabaseHandler.GetOpenReadOnlyConnectionAsync())
            {
                var playlistFields = GetPlaylistWithStreamsDatabaseFields();
                if (applicationRegions.Any())
                {
                    playlistFields =
                        $"{playlistFields}, {GetPlaylistWithMarketSpecificStreamsDatabaseFields(applicationRegions)}";
                }
                // The ids are escaped and inlined. The result is grouped per URI and holds only
                // ids that are live and not ignored, so it can be shorter than the input.
                var inLine = string.Join(",", playlistIds.Select(p => $"'{MySqlHelper.EscapeString(p)}'"));
                var sql =
                    $"SELECT {playlistFields}, bu.username as buzzUsername, bu.DisplayName as buzzDisplayName, bu.CategoryID as buzzCategoryId, bu.CountryCode as buzzCountryCode, bc.name as buzzCategoryName " +
                    $" FROM tblSpotifyPlaylist AS p " +
                    $" LEFT JOIN tblSpotifyPlaylistStreamSummary AS s ON s.PlaylistId = p.PlaylistId " +
                    $" LEFT JOIN tblSpotifyPlaylistFollowers AS f ON f.PlaylistId = p.PlaylistId " +
                    $" LEFT JOIN BuzzUser AS bu ON p.User = bu.Username AND bu.ServiceType = @buzzSpotifyServiceType " +
                    $" LEFT JOIN BuzzCategory AS bc ON bu.CategoryID = bc.Id " +
                    $" LEFT JOIN tblPlaylistIgnoredPlaylist AS ip ON ip.playlistId=p.playlistUri AND ip.musicServiceId=@spotifyMusicServiceId" +
                    $" WHERE p.playlistId IN ({inLine}) AND p.Removed = 0 AND ip.PlaylistId IS NULL GROUP BY p.PlaylistUri ORDER BY Streams28Days DESC, p.playlistUri ";

                using (var cmd = new MySqlCommand(sql, conn))
                {
                    cmd.Parameters.AddWithValue("@spotifyMusicServiceId", MusicService.Spotify);
                    cmd.Parameters.AddWithValue("@buzzSpotifyServiceType", ServiceType.Spotify);

                    using (var reader = await cmd.ExecuteReaderAsync())
                    {
                        while (await reader.ReadAsync())
                        {
                            var playlist = new SpotifyPlaylistWithoutTrackData{Playlist = BuildSpotifyPlaylistWithStreams(reader)};
                            playlist.BuzzUser = new SpotifyPlaylistBuzzItem
                            {
                                BuzzUsername = reader.GetString("buzzUsername"),
                                BuzzDisplayName = reader.GetString("buzzDisplayName"),
                                BuzzCategoryId = reader.GetIntOrDefault("buzzCategoryId"),
                                BuzzCategoryName = reader.GetString("buzzCategoryName"),
                                BuzzCountryCode = reader.GetString("buzzCountryCode")
                            };
                            if (applicationRegions.Any())
                            {
                                playlist.MarketPlaylistStreams = BuildMarketStreamInfo(reader);
                            }
                            
                            playlists.Add(playlist);
                        }
                    }
                }
            }

            // The summaries are filled in place, so the returned list is the same list object.
            playlists = await FillStreamsAndSummaryAsync(market, playlists);

            return playlists;
        }

        /// <summary>
        /// Reads the columns produced by GetPlaylistWithMarketSpecificStreamsDatabaseFields and
        /// maps null to 0. The reader must come from a query that included those columns. Listener
        /// columns fill the MarketUsers properties, and the latest-listeners value is read from the
        /// alias MarketListenersLatests, spelled as it is produced.
        /// </summary>
        private SpotifyPlaylistMarketStreamsItem BuildMarketStreamInfo(DbDataReader reader)
        {
            return new SpotifyPlaylistMarketStreamsItem
            {
                MarketStreams56Days = reader.GetIntOrDefault("MarketStreams56Days") ?? 0,
                MarketStreams28Days = reader.GetIntOrDefault("MarketStreams28Days") ?? 0,
                MarketStreams14Days = reader.GetIntOrDefault("MarketStreams14Days") ?? 0,
                MarketStreams7Days = reader.GetIntOrDefault("MarketStreams7Days") ?? 0,
                MarketStreamsLatest = reader.GetIntOrDefault("MarketStreamsLatest") ?? 0,
                MarketUsers56Days = reader.GetIntOrDefault("MarketListeners56Days") ?? 0,
                MarketUsers28Days = reader.GetIntOrDefault("MarketListeners28Days") ?? 0,
                MarketUsers14Days = reader.GetIntOrDefault("MarketListeners14Days") ?? 0,
                MarketUsers7Days = reader.GetIntOrDefault("MarketListeners7Days") ?? 0,
                MarketUsersLatest = reader.GetIntOrDefault("MarketListenersLatests") ?? 0
            };
        }

        /// <summary>
        /// Column list for queries grouped per playlist URI. Playlist and follower columns are
        /// taken as they are. Stream, listener and per-listener counts are summed over the market
        /// rows, and stream-day counts take the maximum over those rows. The aliases must match the
        /// names BuildSpotifyPlaylistWithStreams reads.
        /// </summary>
        private string GetPlaylistWithStreamsDatabaseFields()
        {
            return "p.PlaylistUri, p.Name, p.Description, p.Image, p.User, p.CountryCode, p.Duration, p.TrackCount, p.UpdateDate, p.BuzzCategoryId, p.TrackLatestAdded, p.Public, f.Followers, f.Followers1dayAgo, f.Followers7daysAgo, f.Followers14daysAgo, f.Followers28daysAgo, f.Followers56daysAgo, SUM(s.Streams56Days) AS Streams56Days, SUM(s.Streams28Days) AS Streams28Days, SUM(s.Streams14Days) AS Streams14Days, SUM(s.Streams7Days) AS Streams7Days, SUM(s.Listeners56Days) AS Listeners56Days, SUM(s.Listeners28Days) AS Listeners28Days, SUM(s.Listeners14Days) AS Listeners14Days, SUM(s.Listeners7Days) AS Listeners7Days, SUM(s.StreamsPerListener56days) AS StreamsPerListener56days, SUM(s.StreamsPerListener28days) AS StreamsPerListener28days, SUM(s.StreamsPerListener14days) AS StreamsPerListener14days, SUM(s.StreamsPerListener7days) AS StreamsPerListener7days, SUM(s.StreamsLatest) AS StreamsLatest, SUM(s.ListenersLatest) AS ListenersLatest, SUM(s.StreamsPerListenerLatest) AS StreamsPerListenerLatest, MAX(s.StreamDays56days) as StreamDays56days, MAX(s.StreamDays28days) as StreamDays28days, MAX(s.StreamDays14days) as StreamDays14days, MAX(s.StreamDays7days) as StreamDays7days ";
        }

        /// <summary>
        /// Builds conditional sums that count only summary rows whose Market is in the given list;
        /// rows in other markets add 0. Markets [SE, NO] give the set ('SE', 'NO'), repeated in
        /// every CASE. The codes are escaped and inlined.
        /// </summary>
        private string GetPlaylistWithMarketSpecificStreamsDatabaseFields(List<string> markets)
        {
            var streamFields =
                $"('{string.Join("', '", markets.Select(p => MySqlHelper.EscapeString(p)))}')"; 
            return "SUM(CASE WHEN s.Market IN " + streamFields +" THEN s.Streams56Days ELSE 0 END) AS MarketStreams56Days, SUM(CASE WHEN s.Market IN " + streamFields +" THEN s.Streams28Days ELSE 0 END) AS MarketStreams28Days,SUM(CASE WHEN s.Market IN " + streamFields +" THEN s.Streams14Days ELSE 0 END) AS MarketStreams14Days,SUM(CASE WHEN s.Market IN " + streamFields +" THEN s.Streams7Days ELSE 0 END) AS MarketStreams7Days,SUM(CASE WHEN s.Market IN " + streamFields +" THEN s.Listeners56Days ELSE 0 END) AS MarketListeners56Days,SUM(CASE WHEN s.Market IN " + streamFields +" THEN s.Listeners28Days ELSE 0 END) AS MarketListeners28Days,SUM(CASE WHEN s.Market IN " + streamFields +" THEN s.Listeners14Days ELSE 0 END) AS MarketListeners14Days,SUM(CASE WHEN s.Market IN " + streamFields +" THEN s.Listeners7Days ELSE 0 END) AS MarketListeners7Days,SUM(CASE WHEN s.Market IN " + streamFields +" THEN s.StreamsLatest ELSE 0 END) AS MarketStreamsLatest,SUM(CASE WHEN s.Market IN " + streamFields +" THEN s.ListenersLatest ELSE 0 END) AS MarketListenersLatests";
        }

        /// <summary>
        /// Loads every live, non-ignored playlist of one category that either has the market's
        /// country code or has 28-day streams above 0, with its stream and follower summaries. The
        /// market _gl reads the precomputed global summary table. Any other market sums the
        /// per-market rows for its regions and computes each average per row as a count divided by
        /// stream days. The inner query groups per playlist, and the outer query attaches
        /// followers.
        /// </summary>
        public async Task<IEnumerable<SpotifyPlaylistInMarket>> GetPlaylistsForMarketAsync(string market, int buzzCategory)
        {
            var playlistsInMarket = new ConcurrentBag<SpotifyPlaylistInMarket>();
            
            using (var conn = await DatabaseHandler.GetOpenReadOnlyConnectionAsync())
            {
                // Regions are looked up even for _gl, although only the per-market branch uses
                // them.
                var applicationRegions = _applicationInstanceManager.GetApplicationRegions(market);
                // The escaped market code is compared inline with p.CountryCode; a null market
                // becomes an empty string.
                var escapedMarket = MySqlHelper.EscapeString(market ?? string.Empty);
                var query = new MySqlCommand(string.Empty, conn);
                string sql;
                //market _gl means all the data (all the playlists and all streams summaries)
                if (market == "_gl")
                {
                    sql =
                        "SELECT a.*, f.Followers, f.Followers1dayAgo, f.Followers7daysAgo, f.Followers14daysAgo, f.Followers28daysAgo, f.Followers56daysAgo, f.UpdateDate FROM ("
                        + "  SELECT  p.playlistId, concat('spotify:playlist:', p.playlistId) AS PlaylistUri, p.Name, p.description, p.image, p.user, p.countryCode, p.trackCount, p.buzzCategoryId, p.trackLatestAdded, p.public, p.removed, p.updateDate, p.saveTracklist, "
                        + "  s.Streams56Days as              Streams56Days, "
                        + "  s.Streams28Days as              Streams28Days, "
                        + "  s.Streams14Days as              Streams14Days, "
                        + "  s.Streams7Days as               Streams7Days, "
                        + "  s.Listeners56Days as            Users56Days, "
                        + "  s.Listeners28Days as            Users28Days, "
                        + "  s.Listeners14Days as            Users14Days, "
                        + "  s.Listeners7Days as             Users7Days, "
                        + "  s.StreamsLatest as              StreamsLatest, "
                        + "  s.ListenersLatest as            UsersLatest, "
                        + " "
                        + "  StreamDays56Days as             StreamsDays56days, "
                        + "  StreamDays28Days as             StreamsDays28Days, "
                        + "  StreamDays14Days as             StreamsDays14Days, "
                        + "  StreamDays7Days as              StreamsDays7Days, "
                        + " "
                        + "  StreamsPerListenerLatest as     StreamsPerUserLatest, "
                        + "  StreamsPerListener7days as      StreamsPerUser7days, "
                        + "  StreamsPerListener14days as     StreamsPerUser14days, "
                        + "  StreamsPerListener28days as     StreamsPerUser28days, "
                        + "  StreamsPerListener56days as     StreamsPerUser56days,"
                        + " AvgStreams56 as                 AverageStreams56Days,"
                        + " AvgStreams28 as                 AverageStreams28Days, "
                        + " AvgStreams14 as                 AverageStreams14Days, "
                        + " AvgStreams7 as                  AverageStreams7Days, "
                        + " AvgListeners56 as               AverageListeners56Days, "
                        + " AvgListeners28 as               AverageListeners28Days, "
                        + " AvgListeners14 as               AverageListeners14Days, "
                        + " AvgListeners7 as                AverageListeners7Days "
                        + " FROM tblSpotifyPlaylist AS p "
                        + " LEFT JOIN tblSpotifyPlaylistStreamSummaryGlobal AS s ON s.PlaylistId = p.PlaylistId "
                        + $" LEFT JOIN tblPlaylistIgnoredPlaylist AS ip ON ip.playlistId=p.playlistUri AND ip.musicServiceId={(int)MusicService.Spotify} "
                        + $" WHERE BuzzCategoryId ={buzzCategory} AND (p.CountryCode = '{escapedMarket}' or s.streams28days > 0) "
                        +" AND p.removed = 0 AND ip.playlistId IS NULL "
                        +" GROUP BY p.PlaylistId) As a LEFT JOIN tblSpotifyPlaylistFollowers AS f ON f.PlaylistId = a.PlaylistId";
                }
                else
                {
                    sql =
                        "SELECT a.*, f.Followers, f.Followers1dayAgo, f.Followers7daysAgo, f.Followers14daysAgo, f.Followers28daysAgo, f.Followers56daysAgo, f.UpdateDate FROM ("
                        + "  SELECT p.playlistId, concat('spotify:playlist:', p.playlistId) AS PlaylistUri, p.Name, p.description, p.image, p.user, p.countryCode, p.trackCount, p.buzzCategoryId, p.trackLatestAdded, p.public, p.removed, p.updateDate, p.saveTracklist, "
                        + "  SUM(s.Streams56Days) AS                         Streams56Days, "
                        + "  SUM(s.Streams28Days) AS                         Streams28Days, "
                        + "  SUM(s.Streams14Days) AS                         Streams14Days, "
                        + "  SUM(s.Streams7Days) AS                          Streams7Days, "
                        + "  SUM(s.Listeners56Days) AS                       Users56Days, "
                        + "  SUM(s.Listeners28Days) AS                       Users28Days, "
                        + "  SUM(s.Listeners14Days) AS                       Users14Days, "
                        + "  SUM(s.Listeners7Days) AS                        Users7Days, "
                        + "  SUM(s.StreamsLatest) AS                         StreamsLatest, "
                        + "  SUM(s.ListenersLatest) AS                       UsersLatest, "
                        + " "
                        + "  MAX(StreamDays56Days) as                        StreamsDays56days, "
                        + "  MAX(StreamDays28Days) as                        StreamsDays28Days, "
                        + "  MAX(StreamDays14Days) as                        StreamsDays14Days, "
                        + "  MAX(StreamDays7Days) as                         StreamsDays7Days, "
                        + " "
                        + "  SUM(StreamsPerListenerLatest) as                StreamsPerUserLatest, "
                        + "  SUM(StreamsPerListener7days) as                 StreamsPerUser7days, "
                        + "  SUM(StreamsPerListener14days) as                StreamsPerUser14days, "
                        + "  SUM(StreamsPerListener28days) as                StreamsPerUser28days, "
                        + "  SUM(StreamsPerListener56days) as                StreamsPerUser56days,"
                        + " SUM(s.Streams56Days / s.StreamDays56Days) as    AverageStreams56Days,"
                        + " SUM(s.Streams28Days / s.StreamDays28Days) as    AverageStreams28Days, "
                        + " SUM(s.Streams14Days / s.StreamDays14Days) as    AverageStreams14Days, "
                        + " SUM(s.Streams7Days / s.StreamDays7Days) as      AverageStreams7Days, "
                        + " SUM(s.Listeners56Days / s.StreamDays56Days) as  AverageListeners56Days, "
                        + " SUM(s.Listeners28Days / s.StreamDays28Days) as  AverageListeners28Days, "
                        + " SUM(s.Listeners14Days / s.StreamDays14Days) as  AverageListeners14Days, "
                        + " SUM(s.Listeners7Days / s.StreamDays7Days) as    AverageListeners7Days "
                        + " FROM tblSpotifyPlaylist AS p "
                        + " LEFT JOIN tblSpotifyPlaylistStreamSummary AS s ON s.PlaylistId = p.PlaylistId AND s.Market IN (" + AddInParameters(query, "region", applicationRegions) +
                        ") "
                        + $" LEFT JOIN tblPlaylistIgnoredPlaylist AS ip ON ip.playlistId=p.playlistUri AND ip.musicServiceId={(int)MusicService.Spotify} "
                        + $" WHERE BuzzCategoryId = {buzzCategory} AND (p.CountryCode = '{escapedMarket}' or s.streams28days > 0) "
                        +" AND p.removed = 0 AND ip.playlistId IS NULL "
                        +" GROUP BY p.PlaylistId) As a LEFT JOIN tblSpotifyPlaylistFollowers AS f ON f.PlaylistId = a.PlaylistId";
                }

                // Set after the SQL is built, because the per-market branch has already attached
                // its region parameters to this command through AddInParameters.
                query.CommandText = sql;

                using (var reader = await query.ExecuteReaderAsync())
                {
                    // Dapper row parsers map columns to properties by name. Aliases such as
                    // Users28Days, StreamsDays28Days and AverageStreams28Days are chosen to match
                    // the property names of the three types.
                    var playlistReader = reader.GetRowParser<SpotifyPlaylist>();
                    var followerSummaryReader = reader.GetRowParser<PlaylistFollowerSummary>();
                    var streamSummaryReader = reader.GetRowParser<PlaylistStreamSummary>();

                    // Each parsed row builds one SpotifyPlaylistInMarket that is added to a
                    // ConcurrentBag, so the result has no defined order.
                    reader.Parse().AsParallel().ForEach(x => {
                        var playlist = new SpotifyPlaylistInMarket
                        {
                            Playlist = playlistReader(reader),
                            FollowerSummary = followerSummaryReader(reader),
                            StreamSummary = streamSummaryReader(reader)
                        };

                        playlistsInMarket.Add(playlist);
                    });
                }
            }

            return playlistsInMarket;
        }

        /// <summary>
        /// Fills the eight average fields, each being a count divided by the matching number of
        /// stream days, rounded to four decimals. For example, 700 streams over 7 stream days gives
        /// 100, and a day count of 0 gives 0.
        /// </summary>
        private PlaylistStreamSummary CalculateAverages(PlaylistStreamSummary streamSummary)
        {
            streamSummary.AverageStreams7Days = CalculatePercentage(streamSummary.Streams7Days, streamSummary.StreamsDays7days, 4);
            streamSummary.AverageStreams14Days =
                 CalculatePercentage(streamSummary.Streams14Days, streamSummary.StreamsDays14days, 4);
            streamSummary.AverageStreams28Days =
                 CalculatePercentage(streamSummary.Streams28Days, streamSummary.StreamsDays28days, 4);
            streamSummary.AverageStreams56Days =
                 CalculatePercentage(streamSummary.Streams56Days, streamSummary.StreamsDays56days, 4);

            streamSummary.AverageListeners7Days =
                 CalculatePercentage(streamSummary.Users7Days, streamSummary.StreamsDays7days, 4);
            streamSummary.AverageListeners14Days =
                 CalculatePercentage(streamSummary.Users14Days, streamSummary.StreamsDays14days, 4);
            streamSummary.AverageListeners28Days =
                 CalculatePercentage(streamSummary.Users28Days, streamSummary.StreamsDays28days, 4);
            streamSummary.AverageListeners56Days =
                 CalculatePercentage(streamSummary.Users56Days, streamSummary.StreamsDays56days, 4);
            return streamSummary;
        }

        /// <summary>
        /// Divides a by b as doubles and returns 0 when b is 0. The result is a plain ratio, not
        /// scaled by 100. For example, (2, 3, 4) gives 0.6667, while (2, 3) without decimals
        /// returns the unrounded ratio.
        /// </summary>
        private double CalculatePercentage(int a, int b, int? decimals = null)
        {
            if (b == 0)
                return 0d;

            var percentage = a * 1.0d / b;
            if (decimals.HasValue)
            {
                return Math.Round(percentage, decimals.Value);
            }

            return percentage;
        }

        /// <summary>
        /// Wraps each plain playlist together with its stream and follower summary, both looked up
        /// by PlaylistId. A playlist with no summary row gets null for that part.
        /// </summary>
        private async Task<List<SpotifyPlaylistInMarket>> FillStreamsAndSummaryAsync(string market,
            List<SpotifyPlaylist> playlists)
        {
            var playlistsIds = playlists.Select(p => p.PlaylistId).ToList();
            var playlistStreams = await GetPlaylistStreamSummaryAsync(playlistsIds, market);
            var playlistFollowerSummaries = await GetPlaylistFollowerSummaryAsync(playlistsIds);

            var playlistsInMarket = new List<SpotifyPlaylistInMarket>();
            foreach (var playlist in playlists)
            {
                playlistsInMarket.Add(new SpotifyPlaylistInMarket
                {
                    Playlist = playlist,
                    StreamSummary = playlistStreams.GetValueOrDefault(playlist.PlaylistId),
                    FollowerSummary = playlistFollowerSummaries.GetValueOrDefault(playlist.PlaylistId)
                });
            }

            return playlistsInMarket;
        }

        /// <summary>
        /// Sets the summaries in place on the given objects and returns the same list.
        /// </summary>
        private async Task<List<SpotifyPlaylistWithoutTrackData>> FillStreamsAndSummaryAsync(string market, List<SpotifyPlaylistWithoutTrackData> playlists)
        {
            var playlistsIds = playlists.Select(p => p.Playlist.PlaylistId).ToList();
            var playlistStreams = await GetPlaylistStreamSummaryAsync(playlistsIds, market);
            var playlistFollowerSummaries = await GetPlaylistFollowerSummaryAsync(playlistsIds);
            foreach (var playlist in playlists)
            {
                playlist.PlaylistFollowerSummary = playlistFollowerSummaries.GetValueOrDefault(playlist.Playlist.PlaylistId);
                playlist.PlaylistStreamSummary = playlistStreams.GetValueOrDefault(playlist.Playlist.PlaylistId);
            }

            return playlists;
        }

        /// <summary>
        /// Also sets the summaries in place, but returns a new list holding the same objects in the
        /// same order.
        /// </summary>
        private async Task<List<SpotifyPlaylistWithTrackData>> FillStreamsAndSummaryAsync(string market, List<SpotifyPlaylistWithTrackData> playlists)
        {
            var playlistsIds = playlists.Select(p => p.Playlist.PlaylistId).ToList();
            var playlistStreams = await GetPlaylistStreamSummaryAsync(playlistsIds, market);
            var playlistFollowerSummaries = await GetPlaylistFollowerSummaryAsync(playlistsIds);

            var playlistsInMarket = new List<SpotifyPlaylistWithTrackData>();
            foreach (var playlist in playlists)
            {
                playlist.PlaylistStreamSummary = playlistStreams.GetValueOrDefault(playlist.Playlist.PlaylistId);
                playlist.PlaylistFollowerSummary = playlistFollowerSummaries.GetValueOrDefault(playlist.Playlist.PlaylistId);

                playlistsInMarket.Add(playlist);
            }

            return playlistsInMarket;
        }

        /// <summary>
        /// Returns follower history keyed by playlist id. Ids without a followers row are absent
        /// from the result. The current Followers count is not selected.
        /// </summary>
        public async Task<Dictionary<string, PlaylistFollowerSummary>> GetPlaylistFollowerSummaryAsync(List<string> playlistIds)
        {
            var playlistFollowerSummaries = new Dictionary<string, PlaylistFollowerSummary>();
            // An empty id list returns at once and avoids an empty IN list.
            if (!playlistIds.Any())
            {
                return playlistFollowerSummaries;
            }
            
            using (var conn = await DatabaseHandler.GetOpenReadOnlyConnectionAsync())
            {
                string stringValues = string.Join(", ", playlistIds.Select(p => $"'{MySqlHelper.EscapeString(p)}'")) ?? "";
                // GROUP BY f.PlaylistId gives one row per id, so the Add below never meets a
                // repeated key from this query.
                MySqlCommand query = new MySqlCommand(
                    $"SELECT f.playlistId, f.Followers1dayAgo, f.Followers7daysAgo, f.Followers14daysAgo, f.Followers28daysAgo, f.Followers56daysAgo FROM tblSpotifyPlaylistFollowers AS f WHERE f.playlistId IN ({stringValues}) GROUP BY f.PlaylistId", conn);

                using (var reader = await query.ExecuteReaderAsync())
                {
                    while (await reader.ReadAsync())
                    {
                        var playlistId = reader.GetString("PlaylistId");
                        var followers1dayAgo = reader.GetIntOrDefault("Followers1dayAgo");
                        var followers7daysAgo = reader.GetIntOrDefault("Followers7daysAgo");
                        var followers14daysAgo = reader.GetIntOrDefault("followers14daysAgo");
                        var followers28daysAgo = reader.GetIntOrDefault("Followers28daysAgo");
                        var followers56daysAgo = reader.GetIntOrDefault("Followers56daysAgo");

                        playlistFollowerSummaries.Add(playlistId, new PlaylistFollowerSummary
                        {
                            Followers56daysAgo = followers56daysAgo,
                            Followers28daysAgo = followers28daysAgo,
                            Followers14daysAgo = followers14daysAgo,
                            Followers7daysAgo = followers7daysAgo,
                            Followers1dayAgo = followers1dayAgo
                        });
                    }
                }
            }

            return playlistFollowerSummaries;
        }

        /// <summary>
        /// Returns stream summaries keyed by playlist id. Counts are summed over the market rows,
        /// stream-day counts take the maximum, and each average is summed from per-row quotients.
        /// With a null market or _gl no region filter is added, so all markets are summed. Ids
        /// without summary rows are absent.
        /// </summary>
        public async Task<Dictionary<string, PlaylistStreamSummary>> GetPlaylistStreamSummaryAsync(List<string> playlistIds, string market)
        {
            var playlistStreamSummaries = new Dictionary<string, PlaylistStreamSummary>();
            if (!playlistIds.Any())
            {
                return playlistStreamSummaries;
            }
            
            using (var conn = await DatabaseHandler.GetOpenReadOnlyConnectionAsync())
            {
                var regionClause = string.Empty;
                if (market != null && market != "_gl")
                {
                    var regions = _applicationInstanceManager.GetApplicationRegions(market);
                    var regionList = string.Join(", ", regions.Select(a => $"'{MySqlHelper.EscapeString(a)}'"));
                    // This clause is added only when market is neither null nor _gl, so its first
                    // two tests are false and the region list decides.
                    regionClause = $" AND (@market = '_gl' OR @market IS NULL OR s.Market IN ({regionList})) ";
                }

                var stringValues = string.Join(", ", playlistIds.Select(p => $"'{MySqlHelper.EscapeString(p)}'"));
             
                MySqlCommand query = new MySqlCommand(
                    $"SELECT s.playlistId, " +
                    $"SUM(s.Streams56Days) AS Streams56Days, SUM(s.Streams28Days) AS Streams28Days, SUM(s.Streams14Days) AS Streams14Days, SUM(s.Streams7Days) AS Streams7Days, SUM(s.Streams56Days / s.StreamDays56Days) as avgStreams56, SUM(s.Streams28Days / s.StreamDays28Days) as avgStreams28, SUM(s.Streams14Days / s.StreamDays14Days) as avgStreams14, SUM(s.Streams7Days / s.StreamDays7Days) as avgStreams7,"
                    +
                    $" SUM(s.Streams28Days) AS Streams28Days, SUM(s.Streams14Days) AS Streams14Days, SUM(s.Streams7Days) AS Streams7Days,"
                    +
                    $" SUM(s.Listeners56Days) AS Listeners56Days, SUM(s.Listeners28Days) AS Listeners28Days, SUM(s.Listeners14Days) AS Listeners14Days, SUM(s.Listeners7Days) AS Listeners7Days,"
                    +
                    $" SUM(s.StreamsPerListener56days) AS StreamsPerListener56days, SUM(s.StreamsPerListener28days) AS StreamsPerListener28days, SUM(s.StreamsPerListener14days) AS StreamsPerListener14days, SUM(s.StreamsPerListener7days) AS StreamsPerListener7days,"
                    +
                    $" SUM(s.StreamsLatest) AS StreamsLatest, SUM(s.ListenersLatest) AS ListenersLatest, SUM(s.StreamsPerListenerLatest) AS StreamsPerListenerLatest, " + $"SUM(s.Listeners56Days / s.StreamDays56Days) as avgListeners56, SUM(s.Listeners28Days / s.StreamDays28Days) as avgListeners28, SUM(s.Listeners14Days / s.StreamDays14Days) as avgListeners14, SUM(s.Listeners7Days / s.StreamDays7Days) as avgListeners7, MAX(StreamDays56Days) as StreamDays56Days,MAX(StreamDays28Days) as StreamDays28Days,MAX(StreamDays14Days) as StreamDays14Days,MAX(StreamDays7Days) as StreamDays7Days "
                    +
                        $" FROM tblSpotifyPlaylistStreamSummary AS s" +
                    $" WHERE playlistId IN ({stringValues}) {regionClause}" +
                        $" GROUP BY playlistId", conn);
                // @market is bound in every case, even when no clause refers to it.
                query.Parameters.AddWithValue("@market", market);
                using (var reader = await query.ExecuteReaderAsync())
                {
                    while (await reader.ReadAsync())
                    {
                        var playlistId = reader.GetString("PlaylistId");
                        // A null sum, such as for a playlist whose rows all hold null, falls back
                        // to 0 instead of throwing.
                        var streams56Days = reader.GetIntOrFallback("streams56Days", 0);
                        var streams28Days = reader.GetIntOrFallback("streams28Days", 0);
                        var streams14Days = reader.GetIntOrFallback("streams14Days", 0);
                        var streams7Days = reader.GetIntOrFallback("streams7days", 0);
                        
                        var streamDays56Days = reader.GetIntOrFallback("StreamDays56days", 0);
                        var streamDays28Days = reader.GetIntOrFallback("StreamDays28days", 0);
                        var streamDays14Days = reader.GetIntOrFallback("StreamDays14days", 0);
                        var streamDays7Days = reader.GetIntOrFallback("StreamDays7days", 0);
                        
                        var users56Days = reader.GetIntOrFallback("Listeners56Days", 0);
                        var users28Days = reader.GetIntOrFallback("listeners28Days", 0);
                        var users14Days = reader.GetIntOrFallback("listeners14Days", 0);
                        var users7Days = reader.GetIntOrFallback("listeners7Days", 0);

                        var streamsPerUser56Days = reader.GetDoubleOrFallback("streamsPerListener56days", 0d);
                        var streamsPerUser28Days = reader.GetDoubleOrFallback("streamsPerListener28days", 0d);
                        var streamsPerUser14Days = reader.GetDoubleOrFallback("streamsPerListener14days", 0d);
                        var streamsPerUser7Days = reader.GetDoubleOrFallback("streamsPerListener7days", 0d);

                        var streamsLatest = reader.GetIntOrFallback("streamsLatest", 0);
                        // Uses GetIntOrDefault with ?? 0, which gives the same 0-for-null result
                        // as the fallback helpers around it.
                        var usersLatest = reader.GetIntOrDefault("listenersLatest") ?? 0;
                        var streamsPerUserLatest = reader.GetDoubleOrFallback("streamsPerListenerLatest", 0d);

                        var averageStreams56Days = reader.GetDoubleOrFallback("avgStreams56", 0d);
                        var averageStreams28Days = reader.GetDoubleOrFallback("avgStreams28", 0d);
                        var averageStreams14Days = reader.GetDoubleOrFallback("avgStreams14", 0d);
                        var averageStreams7Days = reader.GetDoubleOrFallback("avgStreams7", 0d);
                        
                        var averageUsers56Days = reader.GetDoubleOrFallback("avgListeners56", 0d);
                        var averageUsers28Days = reader.GetDoubleOrFallback("avgListeners28", 0d);
                        var averageUsers14Days = reader.GetDoubleOrFallback("avgListeners14", 0d);
                        var averageUsers7Days = reader.GetDoubleOrFallback("avgListeners7", 0d);
                        // Each playlist id is added once, because the query groups by playlistId.
                        playlistStreamSummaries.Add(playlistId, new PlaylistStreamSummary
                        {                       
                            Streams56Days = streams56Days,
                            Streams28Days = streams28Days,
                            Streams14Days = streams14Days,
                            Streams7Days = streams7Days,
                            StreamsLatest = streamsLatest,
                            StreamsDays56days = streamDays56Days,
                            StreamsDays28days = streamDays28Days,
                            StreamsDays14days = streamDays14Days,
                            StreamsDays7days = streamDays7Days,

                            Users56Days = users56Days,
                            Users28Days = users28Days,
                            Users14Days = users14Days,
                            Users7Days = users7Days,
                            UsersLatest = usersLatest,

                            AverageStreams56Days = averageStreams56Days,
                            AverageStreams28Days = averageStreams28Days,
                            AverageStreams14Days = averageStreams14Days,
                            AverageStreams7Days = averageStreams7Days,

                            AverageListeners56Days = averageUsers56Days,
                            AverageListeners28Days = averageUsers28Days,
                            AverageListeners14Days = averageUsers14Days,
                            AverageListeners7Days = averageUsers7Days,

                            StreamsPerUser56Days = streamsPerUser56Days,
                            StreamsPerUser28Days = streamsPerUser28Days,
                            StreamsPerUser14Days = streamsPerUser14Days,
                            StreamsPerUser7Days = streamsPerUser7Days,

                            StreamsPerUserLatest = streamsPerUserLatest,
                        });
                    }
                }
            }

            return playlistStreamSummaries;
        }

        /// <summary>
        /// Builds a plain SpotifyPlaylist from a row using the same column names as
        /// BuildSpotifyPlaylistWithStreams. Null duration, track count and followers become 0,
        /// while buzzCategoryId stays nullable. PlaylistId is derived from the URI.
        /// </summary>
        private static SpotifyPlaylist BuildSpotifyPlaylist(DbDataReader reader)
        {
            var playlistUri = reader.GetString("PlaylistUri");
            var name = reader.GetString("Name");
            var description = reader.GetString("description");
            var image = reader.GetString("image");
            var user = reader.GetString("user");
            var countryCode = reader.GetString("countryCode");
            var duration = reader.GetIntOrDefault("duration") ?? 0;
            var trackCount = reader.GetIntOrDefault("trackCount") ?? 0;
            var updateDate = reader.GetDateTimeOrDefault("updateDate");
            var buzzCategoryId = reader.GetIntOrDefault("buzzCategoryId");
            // GetBoolean requires the public column to be non-null.
            var publicPlaylist = reader.GetBoolean("public");
            var followers = reader.GetIntOrDefault("followers") ?? 0;
            var trackLatestAdded = reader.GetUtcDateTimeOrDefault("TrackLatestAdded");

            //extract playlist id from uri
            var spotifyLink = new SpotifyLink(playlistUri);
            var playlistId = spotifyLink.ExtractPlaylistID();

            return new SpotifyPlaylist
            {
                PlaylistId = playlistId,
                PlaylistUri = playlistUri,
                Name = name,
                Description = description,
                Image = image,
                User = user,
                CountryCode = countryCode,
                Duration = duration,
                TrackCount = trackCount,
                BuzzCategoryId = buzzCategoryId,
                UpdateDate = updateDate,
                Public = publicPlaylist,
                Followers = followers,
                TrackLatestAdded = trackLatestAdded
            };
        }

        /// <summary>
        /// Maps a row from a query built on GetPlaylistWithStreamsDatabaseFields. Counts default to
        /// 0 when null, while follower history values stay nullable. PlaylistId is derived from
        /// PlaylistUri, because that column list selects only the URI.
        /// </summary>
        private static SpotifyPlaylistWithStreams BuildSpotifyPlaylistWithStreams(DbDataReader reader)
        {
            var playlistUri = reader.GetString("PlaylistUri");
            var name = reader.GetString("Name");
            var description = reader.GetString("description");
            var image = reader.GetString("image");
            var user = reader.GetString("user");
            var countryCode = reader.GetString("countryCode");
            var duration = reader.GetIntOrDefault("duration") ?? 0;
            var trackCount = reader.GetIntOrDefault("trackCount") ?? 0;
            var updateDate = reader.GetDateTimeOrDefault("updateDate");
            var buzzCategoryId = reader.GetIntOrDefault("buzzCategoryId");            
            var publicPlaylist = reader.GetBoolean("public");
            var followers = reader.GetIntOrDefault("followers") ?? 0;
            // The follower history values stay nullable here, unlike the current Followers count
            // above, which becomes 0 when null.
            var followers1dayAgo = reader.GetIntOrDefault("Followers1dayAgo");
            var followers7daysAgo = reader.GetIntOrDefault("Followers7daysAgo");
            var followers14daysAgo = reader.GetIntOrDefault("followers14daysAgo");
            var followers28daysAgo = reader.GetIntOrDefault("Followers28daysAgo");
            var followers56daysAgo = reader.GetIntOrDefault("Followers56daysAgo");
            
            var streams56Days = reader.GetIntOrDefault("streams56Days") ?? 0;
            var streams28Days = reader.GetIntOrDefault("streams28Days") ?? 0;
            var streams14Days = reader.GetIntOrDefault("streams14Days") ?? 0;
            var streams7Days = reader.GetIntOrDefault("streams7days") ?? 0;
            
            var users56Days = reader.GetIntOrDefault("Listeners56Days") ?? 0;
            var users28Days = reader.GetIntOrDefault("listeners28Days") ?? 0;
            var users14Days = reader.GetIntOrDefault("listeners14Days") ?? 0;
            var users7Days = reader.GetIntOrDefault("listeners7Days") ?? 0;
            
            var streamsPerUser56Days = reader.GetDoubleOrFallback("streamsPerListener56days", 0d);
            var streamsPerUser28Days = reader.GetDoubleOrFallback("streamsPerListener28days", 0d);
            var streamsPerUser14Days = reader.GetDoubleOrFallback("streamsPerListener14days", 0d);
            var streamsPerUser7Days = reader.GetDoubleOrFallback("streamsPerListener7days", 0d);
            
            // The stream-day maxima map to the StreamDaysInPeriod properties.
            var streamDays56Days = reader.GetIntOrDefault("StreamDays56days") ?? 0;
            var streamDays28Days = reader.GetIntOrDefault("StreamDays28days") ?? 0;
            var streamDays14Days = reader.GetIntOrDefault("StreamDays14days") ?? 0;
            var streamDays7Days = reader.GetIntOrDefault("StreamDays7days") ?? 0;
            
            var streamsLatest = reader.GetIntOrDefault("streamsLatest") ?? 0;
            var usersLatest = reader.GetIntOrDefault("listenersLatest") ?? 0;
            var streamsPerUserLatest = reader.GetDoubleOrFallback("streamsPerListenerLatest", 0d);
            // The date the latest track was added is read as UTC, while updateDate above uses the
            // plain date-time helper.
            var trackLatestAdded = reader.GetUtcDateTimeOrDefault("TrackLatestAdded");
            //extract playlist id from uri
            var spotifyLink = new SpotifyLink(playlistUri);
            var playlistId = spotifyLink.ExtractPlaylistID();

            return new SpotifyPlaylistWithStreams()
            {
                PlaylistId = playlistId,
                PlaylistUri = playlistUri,
                Name = name,
                Description = description,
                Image = image,
                User = user,
                CountryCode = countryCode,
                Duration = duration,
                TrackCount = trackCount,
                Followers = followers,
                BuzzCategoryId = buzzCategoryId,
                UpdateDate = updateDate,
                TrackLatestAdded = trackLatestAdded,
                Public = publicPlaylist,
                
                Followers1dayAgo = followers1dayAgo,
                Followers7daysAgo = followers7daysAgo,
                Followers14daysAgo = followers14daysAgo,
                Followers28daysAgo = followers28daysAgo,
                Followers56daysAgo = followers56daysAgo,
                
                Streams56Days = streams56Days,
                Streams28Days = streams28Days,
                Streams14Days = streams14Days,
                Streams7Days = streams7Days,
                StreamsLatest = streamsLatest,
                
                Users56Days = users56Days,
                Users28Days = users28Days,
                Users14Days = users14Days,
                Users7Days = users7Days,
                UsersLatest = usersLatest,
                
                StreamsPerUser56Days = streamsPerUser56Days,
                StreamsPerUser28Days = streamsPerUser28Days,
                StreamsPerUser14Days = streamsPerUser14Days,
                StreamsPerUser7Days = streamsPerUser7Days,
                StreamsPerUserLatest = streamsPerUserLatest,
                
                StreamDaysInPeriod56Days = streamDays56Days,
                StreamDaysInPeriod28Days = streamDays28Days,
                StreamDaysInPeriod14Days = streamDays14Days,
                StreamDaysInPeriod7Days = streamDays7Days
            };
        }

        /// <summary>
        /// Result of the filter-based follower total, held as long because it sums over many
        /// playlists.
        /// </summary>
        public class SpotifyPlaylistFollowerSummary
        {
            public long Followers { get; set; }
        }

        /// <summary>
        /// Result of the filter-based stream total. Each property holds a sum over every matching
        /// summary row.
        /// </summary>
        public class SpotifyPlaylistStreamSummary
        {
            public long TotalStreams28day { get; set; }
            public long TotalStreams7day { get; set; }
            public long TotalListeners28day { get; set; }
            public long TotalListeners7day { get; set; }
            public long TotalStreamsLatest { get; set; }
            public long TotalListenersLatest { get; set; }
        }
        
        public async Task<SpotifyPlaylistFollowerSummary> GetPlaylistFollowerSummaryAsync(int? buzzCategoryId = null, string playlistCountryCode = null, string username = null, string streamsRegion = null)
        {
            SpotifyPlaylistFollowerSummary summary = null;
            
            using (var conn = await DatabaseHandler.GetOpenReadOnlyConnectionAsync())
            {
                MySqlCommand query = new MySqlCommand(
                    $"SELECT SUM(f.followers) as followers" +
                    $" FROM tblSpotifyPlaylist AS p" +
                    $" LEFT JOIN tblSpotifyPlaylistFollowers AS f ON f.PlaylistId = p.PlaylistId" +
                    $" LEFT JOIN tblPlaylistIgnoredPlaylist AS ip ON ip.playlistId=p.playlistUri AND ip.musicServiceId=@spotifyMusicServiceId" +
                    $" WHERE p.Removed = 0 AND ip.playlistId IS NULL AND (@buzzCategoryId IS NULL OR p.BuzzCategoryId = @buzzCategoryId) AND (@playlistCountryCode IS NULL OR p.CountryCode = @playlistCountryCode) AND (@user IS NULL OR p.User = @user) ", conn);
                query.Parameters.AddWithValue("@spotifyMusicServiceId", MusicService.Spotify);
                query.Parameters.AddWithValue("@buzzCategoryId", buzzCategoryId);
                query.Parameters.AddWithValue("@playlistCountryCode", playlistCountryCode);
                query.Parameters.AddWithValue("@user", username);
                using (var reader = await query.ExecuteReaderAsync())
                {
                    if (await reader.ReadAsync())
                    {
                        summary = new SpotifyPlaylistFollowerSummary()
                        {
                            Followers = reader.GetLongOrFallback("followers", 0)
                        };
                    }
                }
                   
            }

            return summary;            
        }
        
        /// <summary>
        /// Sums streams and listeners over matching playlists, with the same null-means-no-filter
        /// arguments as the follower total. streamsRegion, when given, keeps only summary rows of
        /// that one Market. The result is one aggregate row, and null sums become 0.
        /// </summary>
        public async Task<SpotifyPlaylistStreamSummary> GetPlaylistStreamSummaryAsync(int? buzzCategoryId = null, string playlistCountryCode = null, string username = null, string streamsRegion = null)
        {
            SpotifyPlaylistStreamSummary summary = null;
            
            using (var conn = await DatabaseHandler.GetOpenReadOnlyConnectionAsync())
            {
                MySqlCommand query = new MySqlCommand(
                    $"SELECT SUM(s.Streams28Days) AS Streams28DaysTotal, SUM(s.Streams7Days) AS Streams7Days, SUM(s.Listeners28Days) AS Listeners28Days, " +
                    $" SUM(s.Listeners7Days) AS Listeners7Days, SUM(s.StreamsLatest) AS StreamLatest, SUM(s.ListenersLatest) AS ListenersLatest" +
                    $" FROM tblSpotifyPlaylist AS p" +
                    $" LEFT JOIN tblSpotifyPlaylistStreamSummary AS s ON s.PlaylistId = p.PlaylistId" +
                    $" LEFT JOIN tblPlaylistIgnoredPlaylist AS ip ON ip.playlistId=p.playlistUri AND ip.musicServiceId=@spotifyMusicServiceId" +
                    $" WHERE p.Removed = 0 AND ip.playlistId IS NULL AND (@buzzCategoryId IS NULL OR p.BuzzCategoryId = @buzzCategoryId) AND (@playlistCountryCode IS NULL OR p.CountryCode = @playlistCountryCode) AND (@streamsRegion IS NULL OR s.Market = @streamsRegion) AND (@user IS NULL OR p.User = @user) ", conn);
                query.Parameters.AddWithValue("@spotifyMusicServiceId", MusicService.Spotify);
                query.Parameters.AddWithValue("@buzzCategoryId", buzzCategoryId);
                query.Parameters.AddWithValue("@playlistCountryCode", playlistCountryCode);
                query.Parameters.AddWithValue("@user", username);
                query.Parameters.AddWithValue("@streamsRegion", streamsRegion);

                using (var reader = await query.ExecuteReaderAsync())
                {
                    if (await reader.ReadAsync())
                    {
                        // The property names differ from the SQL aliases, for example
                        // Streams28DaysTotal and StreamLatest, so the reads must use those
                        // aliases.
                        summary = new SpotifyPlaylistStreamSummary()
                        {
                            TotalStreams28day = reader.GetLongOrFallback("Streams28DaysTotal", 0),
                            TotalStreams7day = reader.GetLongOrFallback("Streams7Days", 0),
                            TotalListeners28day = reader.GetLongOrFallback("Listeners28Days", 0),
                            TotalListeners7day = reader.GetLongOrFallback("Listeners7Days", 0),
                            TotalStreamsLatest = reader.GetLongOrFallback("StreamLatest", 0),
                            TotalListenersLatest = reader.GetLongOrFallback("ListenersLatest", 0)
                        };
                    }
                }

            }

            return summary;
        }

        /// <summary>
        /// Upserts the current follower count. On an existing row, ON DUPLICATE KEY UPDATE replaces
        /// only Followers and leaves the history columns unchanged.
        /// </summary>
        public async Task SetFollowersAsync(string playlistId, uint followers)
        {
            using (var conn = await DatabaseHandler.GetOpenConnectionAsync())
            {
                var insert = new MySqlCommand(
                        "INSERT IGNORE INTO tblSpotifyPlaylistFollowers (PlaylistId, Followers) VALUES (@PlaylistId, @Followers) "
                        + "ON DUPLICATE KEY UPDATE Followers = VALUES(Followers)",
                    conn);
                insert.Parameters.AddWithValue("@PlaylistId", playlistId);
                insert.Parameters.AddWithValue("@Followers", followers);
                await insert.ExecuteNonQueryAsync();
            }
        }

        /// <summary>
        /// Groups live, non-ignored playlists by country code. For each country it returns the
        /// playlist count, the public playlist count, summed followers, and summed followers of
        /// public playlists only.
        /// </summary>
        public async Task<List<CountryOverview>> GetPlaylistCountryOverviewAsync(StaticBuzzCategory buzzCategoryId)
        {
            var countryOverviews = new List<CountryOverview>();
            using (var conn = await DatabaseHandler.GetOpenReadOnlyConnectionAsync())
            {
                MySqlCommand query = new MySqlCommand(
                     $"SELECT p.countrycode, COUNT(*) as playlists, COUNT( CASE WHEN p.public=1 THEN p.public ELSE null END) as publicPlaylists, SUM(f.Followers) as followers, SUM(CASE WHEN p.public=1 THEN f.followers ELSE 0 END) as publicFollowers " +
                    $" FROM tblSpotifyPlaylist AS p" +
                     $" LEFT JOIN tblSpotifyPlaylistFollowers AS f ON f.PlaylistId = p.PlaylistId" +
                     $" LEFT JOIN tblPlaylistIgnoredPlaylist AS ip ON ip.playlistId=p.playlistUri AND ip.musicServiceId=@spotifyMusicServiceId" +
                $" WHERE p.removed = 0 AND ip.playlistId IS NULL AND (@buzzCategoryId IS NULL OR p.BuzzCategoryId = @buzzCategoryId) GROUP BY p.countryCode ", conn);
                query.Parameters.AddWithValue("@spotifyMusicServiceId", MusicService.Spotify);
                // The enum is cast to int and a value is always bound, so the "IS NULL" branch of
                // the category filter never applies here.
                query.Parameters.AddWithValue("@buzzCategoryId", (int)buzzCategoryId);
                
                using (var reader = await query.ExecuteReaderAsync())
                {
                    while (await reader.ReadAsync())
                    {
                        var countryOverview = new CountryOverview()
                        {
                            CountryCode = reader.GetString("countryCode"),
                            Playlists = reader.GetIntOrFallback("playlists", 0),
                            PublicPlaylists = reader.GetIntOrFallback("publicPlaylists", 0),
                            PlaylistFollowers = reader.GetIntOrDefault("followers"),
                            PublicPlaylistFollowers = reader.GetIntOrDefault("publicFollowers")
                        };
                        
                        countryOverviews.Add(countryOverview);
                    }
                }
            }

            return countryOverviews;
        }

        /// <summary>
        /// For each playlist, counts its tracks, and among them how many are from the given region,
        /// how many belong to albums released within the last 18 months, and how many have an album
        /// UPC listed for that region and release type. The inner query groups by playlist and
        /// track, so a track appearing twice counts once. Its inner joins drop tracks without an
        /// album link. Results are keyed by playlist URI.
        /// </summary>
        public async Task<List<PlaylistTrackListDistribution>> GetTrackListKpiAsync(List<string> playlistIds, string region)
        {
            var playlistKpis = new List<PlaylistTrackListDistribution>();
            using (var conn = await DatabaseHandler.GetOpenReadOnlyConnectionAsync())
            {
                var kpiSql = @"SELECT p.playlistUri, COUNT(ti.trackId) as trackCount, SUM(ti.isrc IS NOT NULL) as trackWithISRCCount, SUM(ti.trackRegion = @region) as localTrackCount, SUM(ti.albumReleaseDate>=@frontlineCutoff) as frontlineTrackCount, SUM(ti.sonyUpc IS NOT NULL) as sonyTrackCount FROM " +
                             "(SELECT tl.playlistId, tl.trackId, t.isrc, coalesce(isrc.realCountryCode, LEFT(t.isrc, 2)) as trackRegion, CAST(tal.ReleaseDate as datetime) as albumReleaseDate, upcRegion.upc as sonyUpc " +
                             " FROM tblSpotifyPlaylistTrackList2 AS tl " +
                             " INNER JOIN tblSpotifyTrack2 AS t ON tl.trackId = t.trackId " +
                             " INNER JOIN tblSpotifyTrackAlbum AS tat ON tat.trackId = t.trackId " +
                             " INNER JOIN tblSpotifyAlbum AS tal ON tal.albumId = tat.albumId " +
                             " LEFT JOIN tblISRCRegion AS isrc ON isrc.isrcCountryCode = LEFT(t.isrc, 2) " +
                             " LEFT JOIN tblSonyUPCRegion as upcRegion ON upcRegion.upc = tal.upc AND upcRegion.Region = @region AND upcRegion.releaseTypeId = @releaseTypeId " +
                             " WHERE tl.playlistId IN (@playlistIds) " +
                             " GROUP BY tl.playlistId, tl.trackId " +
                             " ) AS ti INNER JOIN tblSpotifyPlaylist AS p ON ti.playlistId = p.playlistId GROUP BY p.playlistUri ";
                // The @playlistIds token is replaced in the text with escaped quoted ids, and the
                // other tokens stay bound parameters.
                MySqlCommand query = new MySqlCommand(kpiSql.Replace("@playlistIds", string.Join(",", playlistIds.Select(p => $"'{MySqlHelper.EscapeString(p)}'"))), conn);
                // Albums released on or after the current UTC time minus 18 months count as
                // frontline.
                query.Parameters.AddWithValue("@frontlineCutoff", DateTime.UtcNow.AddMonths(-18));
                query.Parameters.AddWithValue("@region", region);
                query.Parameters.AddWithValue("@ReleaseTypeId", SpotifyAnalyticsAccount.Sony);
                
                using (var reader = await query.ExecuteReaderAsync())
                {
                    while (await reader.ReadAsync())
                    {
                        var kpi = new PlaylistTrackListDistribution()
                        {
                            PlaylistUri = reader.GetString("playlistUri"),
                            TrackCount = reader.GetIntOrFallback("trackCount", 0),
                            LocalTrackCount = reader.GetIntOrFallback("localTrackCount", 0),
                            FrontlineTrackCount = reader.GetIntOrFallback("frontlineTrackCount", 0),
                            SonyTrackCount = reader.GetIntOrFallback("sonyTrackCount", 0)
                        };
                        
                        playlistKpis.Add(kpi);
                    }
                }
            }

            return playlistKpis;
        }

        public async Task SavePlaylistChangeAsync(string playlistId, DateTime date, PlaylistChangeType changeType, string oldValue, string newValue)
        {
            // The insert runs synchronously, so it has finished before the returned task
            // completes.
            PetaPocoRepository.Instance.Insert(new PlaylistChangeHistoryEntry
            {
                PlaylistId = playlistId,
                ChangeType = changeType,
                Date = date,
                OldValue = oldValue,
                NewValue = newValue
            });
        }

        public async Task<List<PlaylistChangeHistoryEntry>> GetPlaylistChangesAsync(string playlistUri)
        {
            // History rows are keyed by playlist id, so the URI is converted to an id before the
            // query.
            return PetaPocoRepository.ReadOnlyInstance
                .Fetch<PlaylistChangeHistoryEntry>("SELECT * FROM tblSpotifyPlaylistChangeHistory WHERE playlistId = @0", new SpotifyLink(playlistUri).ExtractPlaylistID());
        }

        /// <summary>
        /// Returns the stored legacy URI for the id from the first row read, or null when there is
        /// none.
        /// </summary>
        public async Task<string> GetLegacyUriAsync(string playlistId)
        {
            using (var conn = await DatabaseHandler.GetOpenReadOnlyConnectionAsync())
            {
                var sql = @"SELECT PlaylistUri FROM tblSpotifyPlaylistLegacyUri WHERE playlistId = @playlistId";
                var query = new MySqlCommand(sql, conn);
                query.Parameters.AddWithValue("@playlistId", playlistId);
                using (var reader = await query.ExecuteReaderAsync())
                {
                    if (await reader.ReadAsync())
                    {
                        return reader.GetString(0);
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Returns every row of the personalized table with no filter.
        /// </summary>
        public IList<SpotifyPersonalizedPlaylist> GetPersonalizedPlaylists()
        {
            return PetaPocoRepository.ReadOnlyInstance.Fetch<SpotifyPersonalizedPlaylist>();
        }

        public SpotifyPersonalizedPlaylist GetPersonalizedPlaylist(string playlistId)
        {
            return PetaPocoRepository.ReadOnlyInstance.SingleOrDefault<SpotifyPersonalizedPlaylist>(playlistId);
        }

        /// <summary>
        /// When wasPersonalized is not given, it is set to whether a personalized row exists, at
        /// the cost of one extra read. The private overload then writes only when the state
        /// changes.
        /// </summary>
        public void UpdatePlaylistPersonalizedStatus(string playlistId, bool isCurrentlyPersonalized, bool? wasPersonalized = null)
        {
            if (wasPersonalized == null)
            {
                wasPersonalized = GetPersonalizedPlaylist(playlistId) != null;
            }
            
            UpdatePlaylistPersonalizedStatus(playlistId, isCurrentlyPersonalized, wasPersonalized.Value);
        }

        /// <summary>
        /// Writes only when the state changes. Becoming personalized inserts the marker row and a
        /// GotPersonalized history entry. Losing it deletes the marker and logs
        /// NoLongerPersonalized. Both entries carry a UTC timestamp, and a call with an unchanged
        /// state writes nothing.
        /// </summary>
        private static void UpdatePlaylistPersonalizedStatus(string playlistId, bool isCurrentlyPersonalized, bool wasPersonalized)
        {
            var playlist = new SpotifyPersonalizedPlaylist {PlaylistId = playlistId};
            if (isCurrentlyPersonalized && !wasPersonalized)
            {
                PetaPocoRepository.Instance.Insert(playlist);
                PetaPocoRepository.Instance.Insert(new SpotifyPersonalizedPlaylistHistoryEntry
                {
                    PlaylistId = playlistId, StatusChange = PersonalizationStatusChange.GotPersonalized, Timestamp = DateTime.UtcNow
                });
            }
            else if (!isCurrentlyPersonalized && wasPersonalized)
            {
                PetaPocoRepository.Instance.Delete<SpotifyPersonalizedPlaylist>(playlist);
                PetaPocoRepository.Instance.Insert(new SpotifyPersonalizedPlaylistHistoryEntry
                {
                    PlaylistId = playlistId, StatusChange = PersonalizationStatusChange.NoLongerPersonalized, Timestamp = DateTime.UtcNow
                });
            }
        }

        /// <summary>
        /// Counts the user's distinct live, non-ignored playlist URIs. The stream and follower
        /// joins can repeat a playlist, but the DISTINCT in the inner query collapses those
        /// repeats, so they do not change the count.
        /// </summary>
        public async Task<long> CountGeneralAmountOfPlaylistsForUser(string user)
        {
            using (var conn = await DatabaseHandler.GetOpenReadOnlyConnectionAsync())
            {
                var query = new MySqlCommand(
            $"SELECT COUNT(PlaylistCounter.Playlist) as Count " +
                    $"FROM (SELECT distinct(p.PlaylistUri) as Playlist FROM tblSpotifyPlaylist AS p "
                    + $"LEFT JOIN tblSpotifyPlaylistStreamSummary AS s ON s.PlaylistId = p.PlaylistId "
                    + $"LEFT JOIN tblSpotifyPlaylistFollowers AS f ON f.PlaylistId = p.PlaylistId "
                    + $"LEFT JOIN tblPlaylistIgnoredPlaylist AS ip ON ip.playlistId = p.playlistUri AND ip.musicServiceId = {(int)MusicService.Spotify} "
                    + $"WHERE p.User = '{MySqlHelper.EscapeString(user)}' AND p.removed = 0 AND ip.playlistId IS NULL) as PlaylistCounter ", conn);

                // Convert.ToInt64 accepts whatever numeric type the scalar comes back as.
                return Convert.ToInt64(await query.ExecuteScalarAsync());
            }
        }

        public async Task<SpotifyPlaylist> RetrievePlaylistAsync(string countryCode, string playlistId)
        {
            // Runs the synchronous id lookup on a thread-pool thread and returns its result, null
            // included.
            return await Task.Run(() => GetPlaylistById(playlistId));
        }

        public async Task<Dictionary<string, string>> GetMappingTrackIsrcAsync(IEnumerable<string> trackIds)
        {
            return await GetIsrcFromTrackIdAsync(trackIds);
        }

        /// <summary>
        /// Groups by ISRC. The filter joins every stored track that shares an ISRC with one of the
        /// given track ids, so a playlist holding any recording with that ISRC counts toward that
        /// ISRC's row.
        /// </summary>
        public async Task<IEnumerable<TrackPlaylistSummary>> GetTracksCountByIsrcAsync(TrackPlaylistSummarySearch search)
        {
            return await GetTracksCountAsync(search, "t.ISRC", "INNER JOIN tblSpotifyTrack2 AS s ON s.ISRC = t.ISRC WHERE s.TrackId");
        }

        public async Task<IEnumerable<TrackPlaylistSummary>> GetTracksCountByTrackIdAsync(TrackPlaylistSummarySearch search)
        {
            // Groups by track id, and only tracks listed in the search count.
            return await GetTracksCountAsync(search, "t.TrackId", "WHERE t.TrackId");
        }

        /// <summary>
        /// Counts, for each identifier and owner category, how many playlists contain a matching
        /// track, and sums their followers. The inner query groups by identifier and playlist, so
        /// each playlist counts once per identifier. trackFilter is placed just before the IN list,
        /// so it must end with the column being compared.
        /// </summary>
        private static async Task<List<TrackPlaylistSummary>> GetTracksCountAsync(TrackPlaylistSummarySearch search, string identifier, string trackFilter)
        {
            var results = new List<TrackPlaylistSummary>();
            using (var conn = await DatabaseHandler.GetOpenReadOnlyConnectionAsync())
            {
                var cmd = new MySqlCommand(string.Empty, conn);
                cmd.CommandText = $"SELECT tl.Identifier, p.BuzzCategoryId, COUNT(*) AS PlaylistCount, SUM(pf.Followers) AS Followers FROM (" +
                                  $" SELECT {identifier} AS Identifier, tl.PlaylistId FROM tblSpotifyPlaylistTrackList2 AS tl" +
                                  $" INNER JOIN tblSpotifyTrack2 AS t ON t.TrackId = tl.TrackId" +
                                  $" {trackFilter} IN ({AddInParameters(cmd, "trackId", search.TrackIds ?? new List<string>())})" +
                                  $" GROUP BY Identifier, tl.PlaylistId) AS tl" +
                                  $" INNER JOIN tblSpotifyPlaylist AS p ON p.PlaylistId = tl.PlaylistId" +
                                  $" LEFT JOIN tblSpotifyPlaylistFollowers AS pf ON pf.PlaylistId = p.PlaylistId" +
                                  $" LEFT JOIN tblPlaylistIgnoredPlaylist AS ip ON ip.PlaylistId = p.PlaylistUri AND ip.MusicServiceId = {(int)MusicService.Spotify}" +
                                  $" WHERE (@includeAll OR (p.Removed = 0 AND ip.PlaylistId IS NULL))" +
                                  $" AND (@category IS NULL OR (p.BuzzCategoryId <=> @category) <> @exclude)" +
                                  $" GROUP BY tl.Identifier, p.BuzzCategoryId";
                cmd.Parameters.AddWithValue("@includeAll", search.IncludeAllPlaylists ?? false);
                cmd.Parameters.AddWithValue("@category", search.PlaylistOwnerCategoryId);
                cmd.Parameters.AddWithValue("@exclude", search.ExcludePlaylistOwner ?? false);

                using (var reader = await cmd.ExecuteReaderAsync())
                {
                    while (await reader.ReadAsync())
                    {
                        results.Add(new TrackPlaylistSummary
                        {
                            Identifier = reader.GetString("Identifier"),
                            BuzzCategoryId = reader.GetIntOrDefault("BuzzCategoryId"),
                            PlaylistCount = reader.GetIntOrFallback("PlaylistCount", 0),
                            Followers = reader.GetIntOrFallback("Followers", 0)
                        });
                    }
                }
            }

            return results;
        }

        /// <summary>
        /// Id and SaveTracklist flag as returned by the updated and not-updated playlist queries.
        /// </summary>
        public class PlaylistUpdateReference
        {
            public string PlaylistId { get; set; }
            public bool SaveTracklist { get; set; }
        }
    }
}
