/*
 * Reads and writes editorial playlist rows and their genre links in MySQL. It uses
 * PetaPocoRepository for inserts, updates and single-row loads, and hand-built MySqlCommand
 * queries for everything else. The list loaders fetch tblEditorialPlaylist rows, dropping removed
 * ones and any whose URI has a Spotify entry in tblPlaylistIgnoredPlaylist. They can then enrich
 * the rows in three passes: genres keyed by the integer playlist ID, and artists and tracks keyed
 * by the Spotify playlist ID taken from SpotifyLink. Each pass builds one dictionary from batched
 * IN-list queries and assigns its lists onto matching playlists, leaving the property untouched
 * when there is no match.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using MoreLinq;
using MySql.Data.MySqlClient;
using PetaPoco;
using PetaPoco.Business;
using Sony.Norraro.Contracts;
using Sony.Norraro.Contracts.Definitions;
using Sony.Norraro.Contracts.Entities;
using Sony.Norraro.Database;
using Sony.Norraro.Utility;

namespace Sony.Norraro.Core.EditorialPlaylists
{
    public class EditorialPlaylistFactory : IEditorialPlaylistFactory
    {
        /// <summary>
        /// Inserts through the shared PetaPocoRepository and writes the returned key onto pl, so
        /// the returned object is the caller's own instance, now carrying its database ID.
        /// </summary>
        public EditorialPlaylist AddEditorialPlaylist(EditorialPlaylist pl)
        {
            int intNewPlaylistID;

            intNewPlaylistID = PetaPocoRepository.Instance.Insert(pl);

            pl.ID = intNewPlaylistID;

            return pl;
        }

        /// <summary>
        /// Updates every mapped column from pl; UpdatePlaylistImportFields below changes only a
        /// fixed subset.
        /// </summary>
        public void UpdateEditorialPlaylist(EditorialPlaylist pl)
        {
            {
                PetaPocoRepository.Instance.Update(pl);
            }
        }

        /// <summary>
        /// Soft delete: the row stays in the table with blnRemoved=1, which the list queries here
        /// filter out with blnRemoved=0. Genre rows in tblEditorialPlaylistGenre are left as they
        /// are.
        /// </summary>
        public async Task DeleteEditorialPlaylistAsync(EditorialPlaylist playlist)
        {
            using (var conn = await DatabaseHandler.GetOpenConnectionAsync())
            {
                var sql = new MySqlCommand(@"UPDATE tblEditorialPlaylist SET blnRemoved=1
                                                WHERE intID=@intPlaylistID", conn);
                sql.Parameters.Add(new MySqlParameter("@intPlaylistID", playlist.ID));
                await sql.ExecuteNonQueryAsync();
            }
        }

        /// <summary>
        /// Replaces the playlist's whole genre set by deleting its existing rows and then inserting
        /// the new matches, so an empty list clears all genres.
        /// </summary>
        public async Task SetEditorialPlaylistGenresAsync(EditorialPlaylist playlist, List<Contracts.Entities.Genre.GenreMatch> genreMatches)
        {
            using (var conn = await DatabaseHandler.GetOpenConnectionAsync())
            using (var tran = await conn.BeginTransactionAsync())
            {
                //Delete all existing entries
                var sql = new MySqlCommand($@"DELETE FROM tblEditorialPlaylistGenre WHERE intPlaylistID=@intPlaylistID", conn);
                sql.Parameters.Add(new MySqlParameter("@intPlaylistID", playlist.ID));
                await sql.ExecuteNonQueryAsync();

                // An INSERT with no VALUES tuples is not valid SQL, so the insert is skipped when
                // there is nothing to add.
                if (genreMatches.Any())
                {
                    //Create the new rows for the matched genres
                    var insertGenresSql = "INSERT INTO tblEditorialPlaylistGenre VALUES ";
                    // One tuple per match in the table's column order, playlist ID, genre, score:
                    // ID 5 with rock/80 and pop/40 gives (5,'rock',80),(5,'pop',40). Genre names
                    // are escaped and quoted, and the numbers are inlined.
                    var genreValues = genreMatches.Select(g => $"({playlist.ID},'{MySqlHelper.EscapeString(g.Genre)}',{g.Score})");
                    var newSql = new MySqlCommand(insertGenresSql + string.Join(",", genreValues), conn);
                    await newSql.ExecuteNonQueryAsync();
                }

                // Commit runs only after both the delete and the insert have completed.
                tran.Commit();
            }

        }

        /// <summary>
        /// Lists Sony-created playlists, optionally for one application and only active ones. With
        /// lightWeight true the rows come back without genres, artists or tracks.
        /// </summary>
        public async Task<List<EditorialPlaylist>> GetEditorialPlaylistsAsync(Application application, bool onlyActive, bool lightWeight = false)
        {
            // The LEFT JOIN with ip.playlistId IS NULL keeps only playlists that have no ignore
            // entry for Spotify. The service number is inlined into the SQL text.
            var sql = Sql.Builder.Append(@"SELECT p.* FROM tblEditorialPlaylist AS p 
                                            LEFT JOIN tblPlaylistIgnoredPlaylist AS ip ON p.strSpotifyUri=ip.playlistId 
                                            AND ip.MusicServiceId=" + $@"{(int)MusicService.Spotify} " +
                                            @" WHERE blnRemoved=0 
                                            AND ip.playlistId IS NULL 
                                            AND blnSonyCreated = 1 ");

            // A null application applies no application filter, so playlists of every application
            // instance are returned. The ID is bound as PetaPoco's positional @0.
            if (application != null)
            {
                sql.Append(@" AND intApplicationInstanceID=@0 ", application.ID);
            }
            if (onlyActive)
            {
                sql.Append(" AND blnActive=1 ");
            }

            var editorialPlaylists = PetaPocoRepository.ReadOnlyInstance.Fetch<EditorialPlaylist>(sql);

            if (!lightWeight && editorialPlaylists.Any())
            {
                // Each pass sets a different property and returns the same list instance, so their
                // order does not change the result.
                editorialPlaylists = await SetGenreInfoAsync(editorialPlaylists);
                editorialPlaylists = await SetArtistInfoAsync(editorialPlaylists);
                editorialPlaylists = await SetTrackInfoAsync(editorialPlaylists);
            }

            return editorialPlaylists;
        }

        /// <summary>
        /// Maps each distinct Spotify URI of a live, non-ignored Sony-created playlist to its
        /// country code. Rows without a country code are excluded by the query.
        /// </summary>
        public async Task<Dictionary<string, string>> GetUniqueSonySpotifyPlaylistsAsync()
        {
            var sony = new Dictionary<string, string>();

            using (var conn = await DatabaseHandler.GetOpenReadOnlyConnectionAsync())
            {
                MySqlCommand cmd = new MySqlCommand(@"
SELECT 
  DISTINCT p.strSpotifyUri, 
  p.strCountryCode 
FROM 
  tblEditorialPlaylist AS p 
  LEFT JOIN tblPlaylistIgnoredPlaylist AS ip ON p.strSpotifyUri = ip.playlistId 
  AND ip.musicserviceId=@spotifyMusicServiceId 
WHERE 
  blnRemoved=0 
  AND blnSonyCreated=1
  AND strCountryCode IS NOT NULL 
  AND ip.playlistId IS NULL", conn);
                cmd.Parameters.AddWithValue("spotifyMusicServiceId", MusicService.Spotify);
                using (DbDataReader reader = await cmd.ExecuteReaderAsync())
                {
                    while (await reader.ReadAsync())
                    {
                        sony.Add(reader.GetString(0), reader.GetString(1));
                    }
                }
            }
            return sony;
        }

        /// <summary>
        /// Playlists are matched by the Spotify ID taken from SpotifyLink, so two editorial rows
        /// pointing at the same Spotify playlist receive the same list instance.
        /// </summary>
        private async Task<List<EditorialPlaylist>> SetArtistInfoAsync(List<EditorialPlaylist> editorialPlaylists)
        {
            var playlistUris = editorialPlaylists.Select(p => p.SpotifyLink.ExtractPlaylistID()).Distinct().ToList();
            var playlistArtistNames = await GetArtistsAsync(playlistUris);
            foreach (var editorialPlaylist in editorialPlaylists)
            {
                var playlistUri = editorialPlaylist.SpotifyLink.ExtractPlaylistID();
                if (playlistArtistNames.ContainsKey(playlistUri))
                {
                    editorialPlaylist.Artists = playlistArtistNames[playlistUri];
                }
            }
            return editorialPlaylists;
        }

        /// <summary>
        /// Returns the artists on each Spotify playlist's tracks. IDs go 10 per query, each batch
        /// on its own read-only connection, and all batches merge into one dictionary. IDs with no
        /// tracks get no key.
        /// </summary>
        public async Task<Dictionary<string, List<SimilarArtistMatch>>> GetArtistsAsync(List<string> spotifyPlaylistIds)
        {
            var playlistArtistNames = new Dictionary<string, List<SimilarArtistMatch>>();
            var batches = spotifyPlaylistIds.Batch(10);

            //As we have a loop in here we create a new connection and execute each query one by one. 
            foreach (var playlistIdBatch in batches)
            {
                using (var conn = await DatabaseHandler.GetOpenReadOnlyConnectionAsync())
                {
                    // Grouping by playlist and artist gives one row per artist. COUNT descending
                    // puts the artist with the most tracks first, and ties go to the earliest
                    // playlist position, then the lowest billing position.
                    MySqlCommand cmd = new MySqlCommand(@"
SELECT 
  DISTINCT tl.playlistId, 
  a.name, 
  MIN(ta.artistOrder) 
FROM 
  tblSpotifyPlaylist AS p 
  INNER JOIN tblSpotifyPlaylistTrackList2 AS tl ON tl.PlaylistId = p.playlistId 
  INNER JOIN tblSpotifyTrack2 AS t ON tl.trackId = t.trackId 
  INNER JOIN tblSpotifyTrackArtist AS ta ON ta.trackId = tl.trackId 
  INNER JOIN tblSpotifyArtist AS a ON a.artistId = ta.artistId 
WHERE 
  p.playlistId IN (" + string.Join(",", playlistIdBatch.Select(p => "'" + MySqlHelper.EscapeString(p) + "'")) + @")
GROUP BY 
  tl.playlistId, 
  ta.ArtistId 
ORDER BY 
  tl.PlaylistId, 
  COUNT(a.name) DESC, 
  MIN(tl.playlistIndex), 
  MIN(ta.artistOrder)", conn);
                    using (DbDataReader reader = await cmd.ExecuteReaderAsync())
                    {
                        while (await reader.ReadAsync())
                        {
                            string playlistUri = reader.GetString(0);
                            string artistName = reader.GetString(1);
                            int artistOrder = reader.GetInt32(2);
                            // The third column is the artist's smallest artistOrder on the
                            // playlist. Adding one passes a lead artist at 0 as 1 and a
                            // second-billed artist at 1 as 2.
                            artistOrder++;
                            var similarArtist = new SimilarArtistMatch(new Artist(artistName), artistOrder);

                            // Appending in reader order keeps the query's frequency ranking inside
                            // each playlist's list.
                            if (playlistArtistNames.ContainsKey(playlistUri))
                            {
                                playlistArtistNames[playlistUri].Add(similarArtist);
                            }
                            else
                            {
                                playlistArtistNames.Add(playlistUri, new List<SimilarArtistMatch>() { similarArtist });
                            }
                        }
                    }
                }
            }

            return playlistArtistNames;
        }

        /// <summary>
        /// Genres match on the integer editorial playlist ID, unlike the artist and track passes,
        /// which use the Spotify ID.
        /// </summary>
        private async Task<List<EditorialPlaylist>> SetGenreInfoAsync(List<EditorialPlaylist> editorialPlaylists)
        {
            var playlistGenres = await GetPlaylistGenresAsync(editorialPlaylists);

            foreach (var editorialPlaylist in editorialPlaylists)
            {
                if (playlistGenres.ContainsKey(editorialPlaylist.ID))
                {
                    editorialPlaylist.Genres = playlistGenres[editorialPlaylist.ID];
                }
            }

            return editorialPlaylists;
        }
        /// <summary>
        /// Loads stored genre matches, 10,000 playlist IDs per query, each batch on a fresh
        /// read-only connection. Playlists with no genre rows get no key, and an empty input runs
        /// no query and returns an empty dictionary.
        /// </summary>
        public async Task<Dictionary<int, List<Contracts.Entities.Genre.GenreMatch>>> GetPlaylistGenresAsync(List<EditorialPlaylist> editorialPlaylists)
        {
            var playlistGenres = new Dictionary<int, List<Contracts.Entities.Genre.GenreMatch>>();
            var batches = editorialPlaylists.Batch(10000);

            //As we have a loop in here we create a new connection and execute each query one by one. 
            foreach (var playlistBatch in batches)
            {
                using (var conn = await DatabaseHandler.GetOpenReadOnlyConnectionAsync())
                {
                    // The IDs are integers, so they go into the IN list unquoted.
                    var playlistIds = string.Join(",", playlistBatch.Select(p => p.ID));
                    var query = $"SELECT intPlaylistID, strGenreName, intScore FROM tblEditorialPlaylistGenre WHERE intPlaylistID IN ({playlistIds})";

                    using (MySqlCommand cmd = new MySqlCommand(query, conn))
                    {
                        using (DbDataReader reader = await cmd.ExecuteReaderAsync())
                        {
                            while (await reader.ReadAsync())
                            {
                                int playlistId = reader.GetInt32(0);
                                string genreName = reader.GetString(1);
                                int genreScore = reader.GetInt32(2);

                                if (playlistGenres.ContainsKey(playlistId))
                                {
                                    playlistGenres[playlistId].Add(new Contracts.Entities.Genre.GenreMatch(genreName, genreScore));
                                }
                                else
                                {
                                    playlistGenres.Add(playlistId, new List<Contracts.Entities.Genre.GenreMatch>() { new Contracts.Entities.Genre.GenreMatch(genreName, genreScore) });
                                }
                            }
                        }
                    }
                }
            }

            return playlistGenres;
        }

        /// <summary>
        /// Matches the same way as SetArtistInfoAsync, by the Spotify ID from SpotifyLink.
        /// </summary>
        private async Task<List<EditorialPlaylist>> SetTrackInfoAsync(List<EditorialPlaylist> editorialPlaylists)
        {
            var playlistUris = editorialPlaylists.Select(p => p.SpotifyLink.ExtractPlaylistID()).Distinct().ToList();
            var playlistTracks = await GetTracksAsync(playlistUris);
            foreach (var editorialPlaylist in editorialPlaylists)
            {
                var playlistUri = editorialPlaylist.SpotifyLink.ExtractPlaylistID();
                if (playlistTracks.ContainsKey(playlistUri))
                {
                    editorialPlaylist.Tracks = playlistTracks[playlistUri];
                }
            }
            return editorialPlaylists;
        }

        /// <summary>
        /// Fetches tracks for up to 100 playlist IDs per query over one shared read-only
        /// connection. Each reader is disposed before the next batch runs, because a MySQL
        /// connection allows only one open reader at a time.
        /// </summary>
        private async Task<Dictionary<string, List<Track>>> GetTracksAsync(List<string> playlistIds)
        {
            var playlistTracks = new Dictionary<string, List<Track>>();

            using (var conn = await DatabaseHandler.GetOpenReadOnlyConnectionAsync())
            {
                foreach (var playlistIdBatch in playlistIds.Batch(100))
                {
                    // Joining on ArtistOrder=0 keeps only each track's lead artist, giving one row
                    // per track. Grouping by playlistIndex keeps a track found at two positions as
                    // two rows, and the ORDER BY returns tracks in playlist order.
                    var query = @"
SELECT 
  tl.playlistId, 
  t.trackId, 
  a.name, 
  t.name, 
  t.isrc,
  t.duration 
FROM 
  tblSpotifyPlaylistTrackList2 AS tl 
  INNER JOIN tblSpotifyTrack2 AS t ON tl.trackId = t.trackId 
  INNER JOIN tblSpotifyTrackArtist AS ta ON ta.trackId = tl.trackId AND ta.ArtistOrder=0 
  INNER JOIN tblSpotifyArtist AS a ON a.artistId = ta.artistId 
WHERE 
  tl.PlaylistId IN (" + string.Join(",", playlistIdBatch.Select(p => "'" + MySqlHelper.EscapeString(p) + "'")) + @")
GROUP BY 
  tl.playlistId, 
  tl.trackId, 
  tl.playlistIndex 
ORDER BY 
  tl.playlistId, 
  tl.playlistIndex, 
  ta.artistOrder DESC";

                    using (MySqlCommand cmd = new MySqlCommand(query, conn))
                    {
                        using (DbDataReader reader = await cmd.ExecuteReaderAsync())
                        {
                            while (await reader.ReadAsync())
                            {
                                string playlistUri = reader.GetString(0);
                                string trackUri = reader.GetString(1);
                                string artistName = reader.GetString(2);
                                string trackName = reader.GetString(3);
                                // A NULL ISRC or duration is stored as null or 0, so the typed
                                // getters are never called on NULL.
                                string isrc = null;
                                if (!reader.IsDBNull(4))
                                {
                                    isrc = reader.GetString(4);
                                }
                                int duration = 0;
                                if (!reader.IsDBNull(5))
                                {
                                    duration = reader.GetInt32(5);
                                }
                                var track = new Track
                                {
                                    ArtistName = artistName,
                                    Name = trackName,
                                    SpotifyLink = SpotifyLink.FromTrackId(trackUri),
                                    ISRC = isrc,
                                    Duration = duration
                                };

                                if (playlistTracks.ContainsKey(playlistUri))
                                {
                                    playlistTracks[playlistUri].Add(track);
                                }
                                else
                                {
                                    playlistTracks.Add(playlistUri, new List<Track>() { track });
                                }
                            }
                        }
                    }
                }
            }
            return playlistTracks;
        }

        /// <summary>
        /// Loads one row by primary key and runs the same three enrichment passes, wrapping it in a
        /// one-element list so they can be reused. Returns null when no row has that ID. No
        /// removed, ignored or Sony-created filter applies here.
        /// </summary>
        public async Task<EditorialPlaylist> GetEditorialPlaylistAsync(int editorialPlayListId)
        {
            var editorialPlaylist = PetaPocoRepository.ReadOnlyInstance.SingleOrDefault<EditorialPlaylist>(editorialPlayListId);
            if (editorialPlaylist != null)
            {
                var editorialPlaylists = await SetGenreInfoAsync(new List<EditorialPlaylist>() { editorialPlaylist });
                editorialPlaylists = await SetArtistInfoAsync(editorialPlaylists);
                editorialPlaylists = await SetTrackInfoAsync(editorialPlaylists);

                return editorialPlaylists.First();
            }
            return null;
        }

        /// <summary>
        /// Lists one application's playlists with blnSonyCreated=0 whose tblSpotifyPlaylist user
        /// matches spotifyUsername. A null username returns an empty list without querying, and
        /// results are not enriched.
        /// </summary>
        public async Task<List<EditorialPlaylist>> GetEditorialPlaylistsAsync(string spotifyUsername, int applicationId)
        {
            var editorialPlaylists = new List<EditorialPlaylist>();

            if (spotifyUsername == null) return editorialPlaylists;

            using (var conn = await DatabaseHandler.GetOpenReadOnlyConnectionAsync())
            {
                MySqlCommand cmd = conn.CreateCommand();
                // The 17 columns use the same order as the two reader-based queries below, with
                // current and day-old follower counts in the positions where those read
                // intSubscribers and intPrevSubscribers. Each row is built from the reader. GROUP
                // BY strSpotifyUri collapses rows multiplied by the joins to one per URI.
                cmd.CommandText =
                    @"SELECT p.intID, p.strName, p.strSpotifyUri, p.intPriority, f.followers, p.datLastUpdated, 
                        p.strImageFileName, p.blnActive, p.intApplicationInstanceID, p.blnImageOverride, p.strCountryCode,
                        p.blnSonyCreated, f.Followers1dayAgo, p.strSpotifyImageFileName, p.strDisplayName, p.intBuzzCategoryId,
                        p.strOwnerUsername
                        FROM tblEditorialPlaylist as p 
                        INNER JOIN tblSpotifyPlaylist AS sp ON sp.playlistUri = p.strSpotifyUri 
                        LEFT JOIN tblSpotifyPlaylistFollowers AS f ON f.playlistId = sp.playlistId 
                        LEFT JOIN tblPlaylistIgnoredPlaylist AS ip ON p.strSpotifyUri = ip.playlistId 
                        AND ip.musicServiceId = @spotifyMusicServiceId
                        WHERE blnRemoved=0 AND blnSonyCreated=0
                        AND intApplicationInstanceID = @intApplicationInstanceID AND sp.user = @username 
                        AND ip.playlistId IS NULL
                        GROUP BY strSpotifyUri";

                cmd.Parameters.AddWithValue("@username", spotifyUsername);
                cmd.Parameters.AddWithValue("@intApplicationInstanceID", applicationId);
                cmd.Parameters.AddWithValue("@spotifyMusicServiceId", MusicService.Spotify);

                using (DbDataReader sqlReader = await cmd.ExecuteReaderAsync())
                {
                    while (await sqlReader.ReadAsync())
                    {
                        editorialPlaylists.Add(new EditorialPlaylist(sqlReader));
                    }
                }
            }

            return editorialPlaylists;
        }
        /// <summary>
        /// Writes only these six columns. Other fields in the row, such as blnActive, intPriority
        /// and the image override, keep their stored values.
        /// </summary>
        public void UpdatePlaylistImportFields(EditorialPlaylist playlist)
        {
            var properties = new List<string>
            {
                "strName",
                "strSpotifyDescription",
                "strSpotifyImageFileName",
                "strCountryCode",
                "strDisplayName",
                "intBuzzCategoryId"
            };

            PetaPocoRepository.Instance.Update(playlist, properties);
        }

        /// <summary>
        /// Looks playlists up by stored URI (strSpotifyUri). Each URI is escaped, double-quoted and
        /// placed into the {0} slot by string.Format. Removed and ignored playlists are dropped
        /// whether Sony-created or not, and nothing is enriched.
        /// </summary>
        public async Task<List<EditorialPlaylist>> GetEditorialPlaylistsAsync(List<string> playlistUris)
        {
            var playlists = new List<EditorialPlaylist>();
            using (var conn = await DatabaseHandler.GetOpenReadOnlyConnectionAsync())
            {
                MySqlCommand cmd = conn.CreateCommand();
                string query = @"SELECT p.intID, 
                        p.strName, p.strSpotifyUri, 
                        p.intPriority, p.intSubscribers, 
                        p.datLastUpdated, p.strImageFileName, 
                        p.blnActive, p.intApplicationInstanceID, 
                        p.blnImageOverride, p.strCountryCode,
                        p.blnSonyCreated, p.intPrevSubscribers,
                        p.strSpotifyImageFileName, p.strDisplayName,
                        p.intBuzzCategoryId, p.strOwnerUsername
                        FROM tblEditorialPlaylist AS p 
                        LEFT JOIN tblPlaylistIgnoredPlaylist AS ip ON ip.playlistId = p.strSpotifyUri 
                        AND ip.musicServiceId = @spotifyMusicServiceId
                        WHERE blnRemoved = 0 
                        AND strSpotifyUri IN ({0})
                        AND ip.playlistID IS NULL
                        GROUP BY strSpotifyUri";
                query = string.Format(query, string.Join(",", playlistUris.Select(p => "\"" + MySqlHelper.EscapeString(p) + "\"")));
                cmd.CommandText = query;
                cmd.Parameters.AddWithValue("@spotifyMusicServiceId", MusicService.Spotify);

                using (DbDataReader sqlReader = await cmd.ExecuteReaderAsync())
                {
                    while (await sqlReader.ReadAsync())
                    {
                        playlists.Add(new EditorialPlaylist(sqlReader));
                    }
                }
            }
            return playlists;
        }
        /// <summary>
        /// Same columns as the URI lookup, but matches on tblSpotifyPlaylist.playlistId through the
        /// URI join, so it takes Spotify playlist IDs. Without a GROUP BY, each matching joined row
        /// becomes its own EditorialPlaylist.
        /// </summary>
        public async Task<List<EditorialPlaylist>> GetEditorialPlaylistsByIdAsync(List<string> playlistIds)
        {
            var playlists = new List<EditorialPlaylist>();
            using (var conn = await DatabaseHandler.GetOpenReadOnlyConnectionAsync())
            {
                MySqlCommand cmd = conn.CreateCommand();
                string query = @"SELECT ep.intID, 
                        ep.strName, ep.strSpotifyUri, 
                        ep.intPriority, ep.intSubscribers, 
                        ep.datLastUpdated, ep.strImageFileName, 
                        ep.blnActive, ep.intApplicationInstanceID, 
                        ep.blnImageOverride, ep.strCountryCode,
                        ep.blnSonyCreated, ep.intPrevSubscribers,
                        ep.strSpotifyImageFileName, ep.strDisplayName,
                        ep.intBuzzCategoryId, ep.strOwnerUsername
                        FROM tblEditorialPlaylist AS ep 
                        INNER JOIN tblSpotifyPlaylist AS p ON ep.strSpotifyUri = p.playlistUri 
                        LEFT JOIN tblPlaylistIgnoredPlaylist AS ip ON ip.playlistId = ep.strSpotifyUri 
                        AND ip.musicServiceId = @spotifyMusicServiceId
                        WHERE ep.blnRemoved = 0 
                        AND p.playlistId IN ({0})
                        AND ip.playlistID IS NULL ";
                query = string.Format(query, string.Join(",", playlistIds.Select(p => "\"" + MySqlHelper.EscapeString(p) + "\"")));
                cmd.CommandText = query;
                cmd.Parameters.AddWithValue("@spotifyMusicServiceId", MusicService.Spotify);

                using (DbDataReader sqlReader = await cmd.ExecuteReaderAsync())
                {
                    while (await sqlReader.ReadAsync())
                    {
                        playlists.Add(new EditorialPlaylist(sqlReader));
                    }
                }
            }
            return playlists;
        }
    }


}
