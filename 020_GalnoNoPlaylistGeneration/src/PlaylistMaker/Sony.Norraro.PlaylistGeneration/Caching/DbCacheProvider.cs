/*
 * Stores artist, similar-artist, genre, tag and top-track data in MySQL tables and reads it back,
 * as an implementation of ICacheProvider. The class holds no fields, and each method opens and
 * disposes its own connection from DatabaseHandler, so calls share nothing but the database. Most
 * writes replace existing data: they delete the rows for a key, then insert the new rows, often as
 * one multi-row INSERT built from escaped literals. Extended top tracks for an artist are keyed by
 * the tblArtist intID, so CacheExtendedTopTracksForArtistAsync creates the artist row first, and
 * the fetches join back through tblArtist by name. FetchExtendedTopTracksForTag returns only
 * tracks whose MBID is present in tblTagTopTracks, tblExtendedTopTracks and tblSpotifyTrack, which
 * CacheTopTrackForTagAsync and CacheExtendedTopTracksForTag fill.
 */
using MoreLinq;
using MySql.Data.MySqlClient;
using NLog;
using Sony.Norraro.Contracts.Definitions;
using Sony.Norraro.Contracts.Entities;
using Sony.Norraro.Contracts.Entities.Genre;
using Sony.Norraro.Database;
using Sony.Norraro.PlaylistGeneration.Data;
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace Sony.Norraro.PlaylistGeneration.Caching
{
    /// <summary>
    /// Has no instance state, so one instance can serve any number of calls without one call
    /// affecting another except through the tables.
    /// </summary>
    public class DbCacheProvider : ICacheProvider
    {
        /// <summary>
        /// Returns the artists stored as similar to artistName, joining tblArtistSimilarArtist to
        /// tblArtist on the similar artist's name. The inner join drops any similar name that has
        /// no tblArtist row. The result is empty when nothing matches.
        /// </summary>
        public List<SimilarArtistMatch> FetchSimilarArtistsFromCache(string artistName)
        {
            List<SimilarArtistMatch> similarArtists = new List<SimilarArtistMatch>();

            using (MySqlConnection conn = DatabaseHandler.GetOpenReadOnlyConnection())
            {
                // Columns 0 to 5 appear in the same order as in the other tblArtist selects that
                // feed new Artist(reader), and column 6 is the similarity score.
                MySqlCommand cmd = new MySqlCommand("SELECT a.strArtistName, a.strImageUrl, a.strLastFMImageID, a.blnHasSonyTracks, a.intListeners, a.intPlaycount, sa.fltScore FROM tblArtist AS a INNER JOIN tblArtistSimilarArtist AS sa ON a.strArtistName=sa.strSimilarArtistName WHERE sa.strArtistName=@strArtistName", conn);
                cmd.Parameters.AddWithValue("@strArtistName", artistName);

                using (MySqlDataReader reader = cmd.ExecuteReader())
                {
                    // Add values to the similar artist list.
                    while (reader.Read())
                    {
                        var artist = new Artist(reader);
                        var match = reader.GetInt32(6);
                        var similarArtist = new SimilarArtistMatch(artist, match);

                        similarArtists.Add(similarArtist);
                    }
                }
            }

            return similarArtists;
        }

        /// <summary>
        /// Replaces the stored similar-artist list for artist. It first deletes every row where
        /// artist is the source, then inserts one row per match in a single statement. The two
        /// statements run one after the other, outside any transaction.
        /// </summary>
        public void CacheSimilarArtists(Artist artist, List<SimilarArtistMatch> similarArtists)
        {
            using (MySqlConnection conn = DatabaseHandler.GetOpenConnection())
            {
                // Delete old similar artists.
                MySqlCommand deleteCmd = new MySqlCommand(@"DELETE FROM tblArtistSimilarArtist WHERE strArtistName = @artistName", conn);
                deleteCmd.Parameters.AddWithValue("@artistName", artist.Name);
                deleteCmd.ExecuteNonQuery();

                // Insert new similar artists.
                string query = "INSERT INTO tblArtistSimilarArtist (strArtistName, strSimilarArtistName, fltScore) VALUES ";

                // Each row becomes a tuple of the form ('source', 'similar', score). Both names
                // are escaped because they are pasted into the SQL text. The score uses invariant
                // formatting so any decimal separator is a period under every thread culture; a
                // comma would split one value into two SQL values.
                List<string> rows = similarArtists.Select(similarArtist => " ('"
                                   + MySqlHelper.EscapeString(artist.Name) + "', '"
                                   + MySqlHelper.EscapeString(similarArtist.Artist.Name) + "', "
                                   + similarArtist.Match.ToString(CultureInfo.InvariantCulture) + ") ").ToList();

                // Two matches give a statement like VALUES ('A', 'B', 3) , ('A', 'C', 2), so the
                // whole list goes to the server in one round trip.
                query += String.Join(",", rows);

                MySqlCommand cmd = new MySqlCommand(query, conn);
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Upserts one artist. If the insert hits an existing unique or primary key, the image,
        /// flag and count columns are overwritten with the new values instead of the insert
        /// failing, so calling this again refreshes a cached artist. intID and any column not
        /// listed stay as they were.
        /// </summary>
        public void CacheArtist(Artist artist)
        {
            using (MySqlConnection conn = DatabaseHandler.GetOpenConnection())
            {
                MySqlCommand cmd = new MySqlCommand("INSERT INTO tblArtist (strArtistName, strImageUrl, strLastFMImageID, blnHasSonyTracks, intListeners, intPlaycount) VALUES (@strArtistName, @strImageUrl, @strLastFMImageID, @blnHasSonyTracks, @intListeners, @intPlaycount) ON DUPLICATE KEY UPDATE strImageUrl=@strImageUrl, strLastFMImageID=@strLastFMImageID, blnHasSonyTracks=@blnHasSonyTracks, intListeners=@intListeners, intPlaycount=@intPlaycount", conn);
                cmd.Parameters.AddWithValue("@strArtistName", artist.Name);
                cmd.Parameters.AddWithValue("@strImageUrl", artist.ImageUrl);
                cmd.Parameters.AddWithValue("@strLastFMImageID", artist.LastFMImageID);
                cmd.Parameters.AddWithValue("@blnHasSonyTracks", artist.IsSonyArtist);
                cmd.Parameters.AddWithValue("@intListeners", artist.Listeners);
                cmd.Parameters.AddWithValue("@intPlaycount", artist.PlayCount);
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Looks up one artist, comparing names case-insensitively through the utf8_general_ci
        /// collation. LIMIT 1 keeps a single row when names that differ only in case both match.
        /// Returns null when nothing matches.
        /// </summary>
        public Artist FetchArtistFromCache(string artistName)
        {
            Artist artist = null;

            using (MySqlConnection conn = DatabaseHandler.GetOpenReadOnlyConnection())
            {
                MySqlCommand cmd = new MySqlCommand("SELECT strArtistName, strImageUrl, strLastFMImageID, blnHasSonyTracks, intListeners, intPlaycount FROM tblArtist WHERE strArtistName COLLATE utf8_general_ci = @strArtistName LIMIT 1", conn);
                cmd.Parameters.AddWithValue("@strArtistName", artistName);
                MySqlDataReader reader = cmd.ExecuteReader();

                if (reader.Read())
                {
                    artist = new Artist(reader);
                }
            }

            return artist;
        }

        /// <summary>
        /// Bulk form of FetchArtistFromCache with the same case-insensitive comparison. Names with
        /// no stored row are simply missing from the result, and the rows come back in the order
        /// the database gives.
        /// </summary>
        public async Task<List<Artist>> FetchArtistsFromCacheAsync(List<string> artistNames)
        {
            List<Artist> artists = new List<Artist>();

            using (MySqlConnection conn = await DatabaseHandler.GetOpenReadOnlyConnectionAsync())
            {
                var query = "SELECT strArtistName, strImageUrl, strLastFMImageID, blnHasSonyTracks, intListeners, intPlaycount FROM tblArtist WHERE strArtistName COLLATE utf8_general_ci IN (@artistNames)";

                // A single parameter cannot expand into an IN list, so each name is escaped and
                // quoted, and the names are joined by commas. Two names become 'A','B'.
                var artistNamesForQuery = String.Join(",", artistNames.Select(a => "'" + MySqlHelper.EscapeString(a) + "'"));

                // The placeholder is swapped out as text before the command is built, so this
                // command carries no parameters.
                MySqlCommand cmd = new MySqlCommand(query.Replace("@artistNames", artistNamesForQuery), conn);

                using (var reader = await cmd.ExecuteReaderAsync())
                {
                    while (await reader.ReadAsync())
                    {
                        Artist artist = new Artist(reader);

                        artists.Add(artist);
                    }
                }
            }

            return artists;
        }

        /// <summary>
        /// Writes tracks to tblArtistTopTrack as one multi-row INSERT, numbering intOrder from 1 in
        /// enumeration order. Territories are joined by commas into a single column.
        /// </summary>
        private void InsertTracks(IEnumerable<Track> tracks, MySqlConnection conn, uint? artistID)
        {
            List<string> rows = new List<string>();
            // The first track gets intOrder 1, the second 2, and so on, so intOrder records the
            // position in the incoming sequence.
            int order = 1;

            string insertQuery = "INSERT INTO tblArtistTopTrack (intArtistID, strTrackName, strSpotifyUrl, blnIsSonyTrack, strTerritoryCodes, intOrder) VALUES ";

            foreach (var track in tracks)
            {
                // A bool concatenates as True or False, which MySQL reads as its TRUE and FALSE
                // literals.
                rows.Add(" (" + artistID + ", '"
                                    + MySqlHelper.EscapeString(track.Name) + "', '"
                                    + MySqlHelper.EscapeString(track.SpotifyLink.Uri) + "', "
                                    + track.IsSonyTrack + ", '"
                                    + MySqlHelper.EscapeString(string.Join(",", track.Territories)) + "',"
                                    + order + ") ");
                order++;
            }

            // Join all the rows together.
            insertQuery += String.Join(",", rows);

            MySqlCommand insertCmd = new MySqlCommand(insertQuery, conn);
            insertCmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Removes every tblArtistTopTrack row for the artist ID. The ID is passed as a parameter.
        /// </summary>
        private void DeleteTracks(uint? artistID, MySqlConnection conn)
        {
            MySqlCommand deleteCmd = new MySqlCommand(@"DELETE FROM tblArtistTopTrack WHERE intArtistID=@intArtistID", conn);
            deleteCmd.Parameters.AddWithValue("@intArtistID", artistID);
            deleteCmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Does nothing, so genre matches handed to this provider are not stored.
        /// </summary>
        public void CacheGenreMatch(Application application, Artist artist, IEnumerable<GenreMatch> genres)
        {
        }

        /// <summary>
        /// Always returns null, not an empty list, so callers must treat null as a cache miss.
        /// </summary>
        public List<GenreMatch> FetchGenreMatchFromCache(Application application, Artist artist)
        {
            return null;
        }

        /// <summary>
        /// Replaces the artists stored for a genre. It returns before touching the database when
        /// artists is null or empty, so the stored list is kept and no INSERT without rows is
        /// built.
        /// </summary>
        public void CacheGenreArtists(Contracts.Entities.Genre.Genre genre, IEnumerable<SimilarArtistMatch> artists)
        {
            if (artists == null || !artists.Any())
            {
                return;
            }

            using (MySqlConnection conn = DatabaseHandler.GetOpenConnection())
            {
                // The delete and insert both run after BeginTransaction, and Commit is reached
                // only after both succeed. If either throws, the transaction is disposed without a
                // commit.
                using (MySqlTransaction transaction = conn.BeginTransaction())
                {
                    MySqlCommand deleteCmd = new MySqlCommand("DELETE FROM tblGenreArtist WHERE intGenreId=@intGenreID", conn);
                    deleteCmd.Parameters.Add(new MySqlParameter("@intGenreID", genre.ID));
                    deleteCmd.ExecuteNonQuery();

                    string query = "INSERT INTO tblGenreArtist (intGenreID, strArtistName, fltScore) VALUES ";

                    // Add values to the similar artist list.
                    List<string> rows = new List<string>();

                    foreach (var artist in artists)
                    {
                        // Each tuple is (genre ID, 'escaped artist name', score), and the score
                        // uses invariant formatting for the same reason as in CacheSimilarArtists.
                        rows.Add(" (" + genre.ID + ", '"
                                  + MySqlHelper.EscapeString(artist.Artist.Name) + "', "
                                  + artist.Match.ToString(CultureInfo.InvariantCulture) + ") ");
                    }

                    // Join all the rows together.
                    query += String.Join(",", rows);

                    MySqlCommand cmd = new MySqlCommand(query, conn);
                    cmd.ExecuteNonQuery();
                    transaction.Commit();
                }
            }
        }

        /// <summary>
        /// Reads a genre's artists, highest score first. Each Artist is built from its name alone,
        /// so fields held in tblArtist are not loaded here. This method uses the writable
        /// connection.
        /// </summary>
        public List<SimilarArtistMatch> FetchGenreArtists(Contracts.Entities.Genre.Genre genre)
        {
            List<SimilarArtistMatch> artists = new List<SimilarArtistMatch>();

            using (MySqlConnection conn = DatabaseHandler.GetOpenConnection())
            {
                MySqlCommand cmd = new MySqlCommand("SELECT strArtistName, fltScore FROM tblGenreArtist WHERE intGenreID=@intGenreID ORDER BY fltScore DESC", conn);
                cmd.Parameters.AddWithValue("@intGenreID", genre.ID);

                MySqlDataReader reader = cmd.ExecuteReader();

                while (reader.Read())
                {
                    String strArtistName = reader.GetString(0);
                    Int32 weight = reader.GetInt32(1);

                    var similarArtist = new SimilarArtistMatch(new Artist(strArtistName), weight);

                    artists.Add(similarArtist);
                }

                reader.Close();
            }

            return artists;
        }

        /// <summary>
        /// Reads a tag's cached top tracks. The tracks are returned in the order the database
        /// gives, because the query has no ORDER BY.
        /// </summary>
        public async Task<List<RankedItem<Track>>> FetchTopTrackForTagAsync(string tag)
        {
            var topTracks = new List<RankedItem<Track>>();

            using (MySqlConnection conn = await DatabaseHandler.GetOpenReadOnlyConnectionAsync())
            {
                var cmd = new MySqlCommand("SELECT strArtistName, strName, fltScore, strMBID FROM tblTagTopTracks WHERE strTag=@strTag", conn);
                cmd.Parameters.Add(new MySqlParameter("@strTag", tag));

                var reader = await cmd.ExecuteReaderAsync();

                while (await reader.ReadAsync())
                {
                    var track = new Track(reader.GetString(0), reader.GetString(1));
                    var weight = reader.GetDouble(2);

                    // strMBID can be NULL, and GetString would throw on a NULL value, so MBID is
                    // set only when the column holds a value.
                    if (!reader.IsDBNull(3))
                    {
                        track.MBID = reader.GetString(3);
                    }

                    // The cast truncates toward zero, so a stored score of 87.9 becomes a weight
                    // of 87.
                    topTracks.Add(new RankedItem<Track>(track, (int)weight));
                }

                reader.Close();
            }

            return topTracks;
        }

        /// <summary>
        /// Replaces a tag's cached top tracks. It returns early on a null tag or an empty or null
        /// list, which leaves existing rows in place. The delete and the insert are separate
        /// awaited statements.
        /// </summary>
        public async Task CacheTopTrackForTagAsync(string tag, List<RankedItem<Track>> topTracks)
        {
            if (tag == null || topTracks == null || !topTracks.Any())
            {
                return;
            }

            using (MySqlConnection conn = await DatabaseHandler.GetOpenReadOnlyConnectionAsync())
            {
                var deleteCmd = new MySqlCommand("DELETE FROM tblTagTopTracks WHERE strTag = @strTag", conn);
                deleteCmd.Parameters.AddWithValue("@strTag", tag);
                await deleteCmd.ExecuteNonQueryAsync();

                // INSERT IGNORE makes rows that break a unique key get skipped instead of aborting
                // the whole multi-row statement.
                var query = "INSERT IGNORE INTO tblTagTopTracks (strTag, strArtistName, strName, strMBID, fltScore) VALUES ";
                var rows = new List<string>();

                foreach (var track in topTracks)
                {
                    rows.Add(" ('"
                              + MySqlHelper.EscapeString(tag) + "', '"
                              + MySqlHelper.EscapeString(track.Item.ArtistName) + "', '"
                              + MySqlHelper.EscapeString(track.Item.Name) + "', '"
                              + MySqlHelper.EscapeString(track.Item.MBID ?? string.Empty) + "', " + track.Weight + ") ");
                }

                // Push all the rows together.
                query += String.Join(",", rows);

                var cmd = new MySqlCommand(query, conn);
                await cmd.ExecuteNonQueryAsync();
            }

        }

        /// <summary>
        /// Returns a fixed identifier string for this provider.
        /// </summary>
        public string GetCacheProviderName()
        {
            return "MusicMatch.PlaylistGeneration.Caching.DbCacheProvider";
        }

        /// <summary>
        /// Adds tag rows for an artist and returns early on null input or no tags. Unlike the
        /// similar-artist and genre writers, it deletes nothing first, so each call adds rows next
        /// to any rows already stored for the artist.
        /// </summary>
        public void CacheArtistTags(string artist, List<Tag> tags)
        {
            if (artist == null || tags == null || !tags.Any())
            {
                return;
            }

            using (MySqlConnection conn = DatabaseHandler.GetOpenConnection())
            {
                string insertQuery = "INSERT INTO tblArtistTags (strArtistName, strTagName, fltScore) VALUES ";

                List<string> rows = new List<string>();
                foreach (var tag in tags)
                {
                    // Names are escaped, and the score uses invariant formatting, before they are
                    // pasted in as literals.
                    rows.Add(" ('" + MySqlHelper.EscapeString(artist) + "', '" + MySqlHelper.EscapeString(tag.Name) + "', " + tag.Score.ToString(CultureInfo.InvariantCulture) + ") ");
                }

                // Push all the rows together.
                insertQuery += String.Join(",", rows);

                MySqlCommand insertCmd = new MySqlCommand(insertQuery, conn);
                insertCmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Fetches the tags of many artists in one query and groups them by the artist name as the
        /// database returns it. Artists with no tags have no key in the dictionary.
        /// </summary>
        public async Task<Dictionary<string, List<Tag>>> FetchArtistsTagsFromCacheAsync(List<string> artists)
        {
            Dictionary<string, List<Tag>> artistTags = new Dictionary<string, List<Tag>>();

            using (MySqlConnection conn = await DatabaseHandler.GetOpenReadOnlyConnectionAsync())
            {
                var query = "SELECT strArtistName, strTagName, fltScore FROM tblArtistTags WHERE strArtistName IN (@strArtistsName)";

                // The escaped, quoted names are substituted for the placeholder as text, in the
                // same way as in FetchArtistsFromCacheAsync.
                var artistNamesForQuery = String.Join(",", artists.Select(a => "'" + MySqlHelper.EscapeString(a) + "'"));

                MySqlCommand cmd = new MySqlCommand(query.Replace("@strArtistsName", artistNamesForQuery), conn);

                var reader = await cmd.ExecuteReaderAsync();

                while (await reader.ReadAsync())
                {
                    var artistName = reader.GetString(0);
                    var tagName = reader.GetString(1);
                    var score = reader.GetInt32(2);

                    List<Tag> tags;

                    // The first row for an artist creates and registers its list. Later rows for
                    // that artist add to the same list.
                    if (!artistTags.TryGetValue(artistName, out tags))
                    {
                        tags = new List<Tag>();
                        artistTags.Add(artistName, tags);
                    }
                    tags.Add(new Tag() { Name = tagName, Score = score });

                }

                reader.Close();
            }

            return artistTags;
        }

        /// <summary>
        /// Returns the tags for one artist by exact name match, or an empty list when none are
        /// stored.
        /// </summary>
        public async Task<List<Tag>> FetchArtistTagsFromCacheAsync(string artist)
        {
            List<Tag> artistTags = new List<Tag>();

            using (MySqlConnection conn = await DatabaseHandler.GetOpenReadOnlyConnectionAsync())
            {
                var query = "SELECT strTagName, fltScore FROM tblArtistTags WHERE strArtistName=@strArtistName";

                MySqlCommand cmd = new MySqlCommand(query, conn);
                cmd.Parameters.AddWithValue("@strArtistName", artist);

                var reader = await cmd.ExecuteReaderAsync();

                while (await reader.ReadAsync())
                {
                    var tagName = reader.GetString(0);
                    var score = reader.GetInt32(1);

                    artistTags.Add(new Tag() { Name = tagName, Score = score });

                }

                reader.Close();
            }

            return artistTags;
        }

        /// <summary>
        /// Adds tag rows for one track, keyed by artist name and track name. Like CacheArtistTags,
        /// it deletes nothing first and skips the database on null or empty input.
        /// </summary>
        public async Task CacheTrackTagsAsync(Track track, List<Tag> tags)
        {

            if (track == null || tags == null || !tags.Any())
            {
                return;
            }

            using (MySqlConnection conn = await DatabaseHandler.GetOpenConnectionAsync())
            {
                string insertQuery = "INSERT INTO tblTrackTags (strArtistName, strTrackName, strTagName, fltScore) VALUES ";

                List<string> rows = new List<string>();
                foreach (var tag in tags)
                {
                    rows.Add(" ('" + MySqlHelper.EscapeString(track.ArtistName)
                             + "', '" + MySqlHelper.EscapeString(track.Name)
                             + "', '" + MySqlHelper.EscapeString(tag.Name)
                             + "', " + tag.Score.ToString(CultureInfo.InvariantCulture) + ") ");
                }

                // Push all the rows together.
                insertQuery += String.Join(",", rows);

                var cmd = conn.CreateCommand();
                cmd.CommandText = insertQuery;

                await cmd.ExecuteNonQueryAsync();
            }
        }

        /// <summary>
        /// Returns the tags for one track, matching both artist name and track name, or an empty
        /// list.
        /// </summary>
        public async Task<List<Tag>> FetchTrackTagsFromCacheAsync(Track track)
        {
            List<Tag> artistTags = new List<Tag>();

            using (MySqlConnection conn = await DatabaseHandler.GetOpenReadOnlyConnectionAsync())
            {

                MySqlCommand cmd = conn.CreateCommand();
                cmd.CommandText = "SELECT strTagName, fltScore FROM tblTrackTags WHERE strArtistName=@strArtistName AND strTrackName=@strTrackName";
                cmd.Parameters.AddWithValue("@strArtistName", track.ArtistName);
                cmd.Parameters.AddWithValue("@strTrackName", track.Name);

                var reader = await cmd.ExecuteReaderAsync();

                while (await reader.ReadAsync())
                {
                    var tagName = reader.GetString(0);
                    var score = reader.GetInt32(1);

                    artistTags.Add(new Tag() { Name = tagName, Score = score });
                }

                reader.Close();
            }

            return artistTags;
        }

        /// <summary>
        /// Splits the names into batches of 100 with MoreLinq Batch, so 250 names become queries
        /// for 100, 100 and 50. The batches are awaited one after another, not concurrently.
        /// </summary>
        public async Task<Dictionary<string, List<ExtendedTrack>>> FetchExtendedTopTracksForArtistsAsync(List<string> artists, ServiceType serviceType)
        {
            List<ExtendedTrack> extendedTracks = new List<ExtendedTrack>();
            //Break into lists of up to 100 artists to same database round trips
            foreach (var artistBatch in artists.Batch(100))
            {
                List<ExtendedTrack> tracks = await FetchExtendedTracksInternalAsync(artistBatch.ToList(), serviceType);
                extendedTracks.AddRange(tracks);

            }
            // GroupBy keeps the order of items within each group, so each artist's list keeps the
            // intOrder order from its query. Artists with no tracks get no key.
            return extendedTracks.GroupBy(k => k.ArtistName).ToDictionary(k => k.Key, v => v.ToList());
        }

        /// <summary>
        /// Runs one batch query. The names are inlined as escaped literals, and the service type
        /// stays a real parameter.
        /// </summary>
        private async Task<List<ExtendedTrack>> FetchExtendedTracksInternalAsync(List<string> artists, ServiceType serviceType)
        {
            List<ExtendedTrack> tracks = new List<ExtendedTrack>();

            using (MySqlConnection conn = await DatabaseHandler.GetOpenReadOnlyConnectionAsync())
            {
                // t.intOrder is selected twice, as column 5 and as column 17. The mapping below
                // reads column 17 and skips column 5.
                var query = "SELECT a.strArtistName, t.strTrackName, t.strSpotifyUrl, t.blnIsSonyTrack, t.strTerritoryCodes, t.intOrder, t.dblDanceability, t.dblEnergy, t.dblHotness, t.dblLoudness, t.intMode, t.dblTempo, t.dblArtistFamiliarity, t.dblArtistHotness, t.intFetchCodeVersion, t.datFetchDate, t.strSongTypes, t.intOrder, t.intDuration, t.intDeezerID, t.strISRC FROM tblArtistExtendedTopTrack AS t INNER JOIN tblArtist AS a ON a.intID=t.intArtistID WHERE t.intServiceType = @intServiceType AND a.strArtistName IN (@strArtistsName) ORDER BY t.intOrder";
                var artistsForQuery = String.Join(",", artists.Select(a => "'" + MySqlHelper.EscapeString(a) + "'"));
                MySqlCommand cmd = new MySqlCommand(query.Replace("@strArtistsName", artistsForQuery), conn);
                cmd.Parameters.AddWithValue("@intServiceType", serviceType);

                var reader = await cmd.ExecuteReaderAsync();

                while (await reader.ReadAsync())
                {
                    // Nullable columns map to null. The exception is intDuration, which maps to 0.
                    // Territory codes are split back out of their comma-joined form.
                    var track = new ExtendedTrack()
                    {
                        ArtistName = reader.GetString(0),
                        Title = reader.GetString(1),
                        SpotifyLink = reader.IsDBNull(2) ? null : new SpotifyLink(reader.GetString(2), false),
                        IsSonyTrack = reader.GetBoolean(3),
                        Territories = reader.GetString(4).Split(',').ToList(),
                        Danceability = reader.IsDBNull(6) ? null : (double?)reader.GetDouble(6),
                        Energy = reader.IsDBNull(7) ? null : (double?)reader.GetDouble(7),
                        Hotness = reader.IsDBNull(8) ? null : (double?)reader.GetDouble(8),
                        Loudness = reader.IsDBNull(9) ? null : (double?)reader.GetDouble(9),
                        Mode = reader.IsDBNull(10) ? null : (int?)reader.GetInt32(10),
                        Tempo = reader.IsDBNull(11) ? null : (double?)reader.GetDouble(11),
                        ArtistFamiliarity = reader.IsDBNull(12) ? null : (double?)reader.GetDouble(12),
                        ArtistHotnesss = reader.IsDBNull(13) ? null : (double?)reader.GetDouble(13),
                        FetchCodeVersion = reader.IsDBNull(14) ? null : (int?)reader.GetInt32(14),
                        FetchDate = reader.IsDBNull(15) ? null :  (DateTime?)DateTime.SpecifyKind(reader.GetDateTime(15), DateTimeKind.Utc), //mark this as utc
                        SongType = (reader.IsDBNull(16) ? String.Empty : reader.GetString(16)).Split(',').ToList(),
                        Order = reader.GetInt32(17),
                        Duration = reader.IsDBNull(18) ? 0 : reader.GetInt32(18),
                        DeezerId = reader.IsDBNull(19) ? null : (long?)reader.GetInt64(19),
                        ISRC = reader.IsDBNull(20) ? null : reader.GetString(20)
                    };
                    tracks.Add(track);
                }

                reader.Close();
            }

            return tracks;
        }

        /// <summary>
        /// Single-artist form of the batch fetch. It uses the same columns and the same per-column
        /// mapping, matches the name exactly through a parameter, and orders the result by
        /// intOrder.
        /// </summary>
        public async Task<List<ExtendedTrack>> FetchExtendedTopTracksForArtistAsync(string artistName, ServiceType serviceType)
        {
            List<ExtendedTrack> tracks = new List<ExtendedTrack>();

            using (MySqlConnection conn = await DatabaseHandler.GetOpenReadOnlyConnectionAsync())
            {
                var query = "SELECT a.strArtistName, t.strTrackName, t.strSpotifyUrl, t.blnIsSonyTrack, t.strTerritoryCodes, t.intOrder, t.dblDanceability, t.dblEnergy, t.dblHotness, t.dblLoudness, t.intMode, t.dblTempo, t.dblArtistFamiliarity, t.dblArtistHotness, t.intFetchCodeVersion, t.datFetchDate, t.strSongTypes, t.intOrder, t.intDuration, t.intDeezerID, t.strISRC FROM tblArtistExtendedTopTrack AS t INNER JOIN tblArtist AS a ON a.intID=t.intArtistID WHERE a.strArtistName = @strArtistName AND t.intServiceType = @intServiceType ORDER BY t.intOrder";

                MySqlCommand cmd = new MySqlCommand(query, conn);
                cmd.Parameters.AddWithValue("@strArtistName", artistName);
                cmd.Parameters.AddWithValue("@intServiceType", serviceType);

                var reader = await cmd.ExecuteReaderAsync();

                while (await reader.ReadAsync())
                {
                    var track = new ExtendedTrack();
                    track.ArtistName = reader.GetString(0);
                    track.Title = reader.GetString(1);

                    // When the URL column is NULL, SpotifyLink keeps the default value the new
                    // ExtendedTrack gave it.
                    if (!reader.IsDBNull(2))
                    {
                        track.SpotifyLink = new SpotifyLink(reader.GetString(2), false);
                    }

                    track.IsSonyTrack = reader.GetBoolean(3);


                    track.Territories = reader.GetString(4).Split(',').ToList();

                    track.Danceability = reader.IsDBNull(6) ? null : (double?)reader.GetDouble(6);
                    track.Energy = reader.IsDBNull(7) ? null : (double?)reader.GetDouble(7);
                    track.Hotness = reader.IsDBNull(8) ? null : (double?)reader.GetDouble(8);
                    track.Loudness = reader.IsDBNull(9) ? null : (double?)reader.GetDouble(9);
                    track.Mode = reader.IsDBNull(10) ? null : (int?)reader.GetInt32(10);
                    track.Tempo = reader.IsDBNull(11) ? null : (double?)reader.GetDouble(11);
                    track.ArtistFamiliarity = reader.IsDBNull(12) ? null : (double?)reader.GetDouble(12);
                    track.ArtistHotnesss = reader.IsDBNull(13) ? null : (double?)reader.GetDouble(13);
                    track.FetchCodeVersion = reader.IsDBNull(14) ? null : (int?)reader.GetInt32(14);
                    track.FetchDate = reader.IsDBNull(15) ? null : (DateTime?)DateTime.SpecifyKind(reader.GetDateTime(15), DateTimeKind.Utc); //mark this as utc
                    track.SongType = (reader.IsDBNull(16) ? String.Empty : reader.GetString(16)).Split(',').ToList();
                    track.Order = reader.GetInt32(17);
                    track.Duration = reader.IsDBNull(18) ? 0 : reader.GetInt32(18);
                    track.DeezerId = reader.IsDBNull(19) ? null : (long?)reader.GetInt64(19);
                    track.ISRC = reader.IsDBNull(20) ? null : reader.GetString(20);

                    tracks.Add(track);
                }

                reader.Close();
            }

            return tracks;
        }

        /// <summary>
        /// Replaces an artist's extended top tracks for one service type. It looks up the artist
        /// ID, inserting a name-only tblArtist row when there is none, or else stamps datUpdated
        /// with the local time. It then deletes that artist's tracks for this service type and
        /// inserts the new list. An empty list only clears the rows, and rows for other service
        /// types are not touched.
        /// </summary>
        public async Task CacheExtendedTopTracksForArtistAsync(string artistName, List<ExtendedTrack> tracks, ServiceType serviceType)
        {
            using (MySqlConnection conn = await DatabaseHandler.GetOpenConnectionAsync())
            {
                // Get the artist's ID
                MySqlCommand selectExtIdCmd = new MySqlCommand("SELECT intID FROM tblArtist WHERE strArtistName = @strArtistName", conn);
                selectExtIdCmd.Parameters.AddWithValue("@strArtistName", artistName);

                //Get the artistID
                uint? artistID = await selectExtIdCmd.ExecuteScalarAsync() as uint?;

                if (!artistID.HasValue)
                {
                    MySqlCommand insertCmd = new MySqlCommand(@"INSERT INTO tblArtist (strArtistName) VALUES (@strArtistName)", conn);
                    insertCmd.Parameters.AddWithValue("@strArtistName", artistName);
                    await insertCmd.ExecuteNonQueryAsync();
                    // The new artist's ID comes from the auto-increment value of the insert just
                    // run on this connection.
                    artistID = (uint)insertCmd.LastInsertedId;
                }
                else
                {
                    MySqlCommand updateCmd = new MySqlCommand(@"UPDATE tblArtist SET datUpdated = @datUpdated WHERE intID=@intArtistID", conn);
                    updateCmd.Parameters.AddWithValue("@datUpdated", DateTime.Now);
                    updateCmd.Parameters.AddWithValue("@intArtistID", artistID.Value);
                    await updateCmd.ExecuteNonQueryAsync();
                }

                // Delete all associated top tracks and add them back
                await DeleteExtendedTracks(artistID, conn, serviceType);

                if (tracks.Any())
                {
                     await InsertExtendedTracks(tracks, conn, artistID.Value, serviceType);
                }
            }
        }

        /// <summary>
        /// Builds one INSERT per track and starts them all before awaiting them together. intOrder
        /// comes from a counter, not from track.Order, so stored order follows list position. The
        /// number is fixed before each command starts, so it does not depend on which insert
        /// finishes first.
        /// </summary>
        private async Task InsertExtendedTracks(List<ExtendedTrack> tracks, MySqlConnection conn, uint artistID, ServiceType serviceType)
        {
            int counter = 0;
            var taskList = new List<Task>();
            foreach (var track in tracks)
            {
                // Insert each track.
                MySqlCommand insertCmd =
                    new MySqlCommand(
                        "INSERT INTO tblArtistExtendedTopTrack " +
                        "(intArtistID, strTrackName, strSpotifyUrl, blnIsSonyTrack, strTerritoryCodes, intOrder, dblDanceability, dblEnergy, dblHotness, dblLoudness, intMode, dblTempo," +
                        "dblArtistFamiliarity, dblArtistHotness, intFetchCodeVersion, datFetchDate, strSongTypes, intDuration, intDeezerID, strISRC, intServiceType)" +
                        "VALUES (@intArtistID, @strTrackName, @strSpotifyUrl, @blnIsSonyTrack, @strTerritoryCodes, @intOrder, @dblDanceability, @dblEnergy, @dblHotness, " +
                        "@dblLoudness, @intMode, @dblTempo, @dblArtistFamiliarity, @dblArtistHotness, @intFetchCodeVersion, @datFetchDate, @strSongTypes, @intDuration, @intDeezerID, @strISRC, @intServiceType)", conn);

                    insertCmd.Parameters.AddWithValue("@intArtistID", artistID);
                    insertCmd.Parameters.AddWithValue("@strTrackName", track.Title);

                    // Spotify URL can be null in the database, but not in code.  Therefore, handle it here.
                    if (track.SpotifyLink != null)
                    {
                        insertCmd.Parameters.AddWithValue("@strSpotifyUrl", track.SpotifyLink.Uri);
                    }
                    else
                    {
                        insertCmd.Parameters.AddWithValue("@strSpotifyUrl", null);
                    }

                    insertCmd.Parameters.AddWithValue("@blnIsSonyTrack", track.IsSonyTrack);
                    insertCmd.Parameters.AddWithValue("@strTerritoryCodes", string.Join(",",track.Territories));
                // Pre-increment numbers the first track 1, the second 2, and so on.
                insertCmd.Parameters.AddWithValue("@intOrder", ++counter);
                insertCmd.Parameters.AddWithValue("@dblDanceability", track.Danceability);
                insertCmd.Parameters.AddWithValue("@dblEnergy", track.Energy);
                insertCmd.Parameters.AddWithValue("@dblHotness", track.Hotness);
                insertCmd.Parameters.AddWithValue("@dblLoudness", track.Loudness);
                insertCmd.Parameters.AddWithValue("@intMode", track.Mode);
                insertCmd.Parameters.AddWithValue("@dblTempo", track.Tempo);
                insertCmd.Parameters.AddWithValue("@dblArtistFamiliarity", track.ArtistFamiliarity);
                insertCmd.Parameters.AddWithValue("@dblArtistHotness", track.ArtistHotnesss);
                insertCmd.Parameters.AddWithValue("@datFetchDate", track.FetchDate);
                insertCmd.Parameters.AddWithValue("@intFetchCodeVersion", track.FetchCodeVersion);
                insertCmd.Parameters.AddWithValue("@strSongTypes", string.Join(",",track.SongType));
                insertCmd.Parameters.AddWithValue("@intDuration", track.Duration);
                insertCmd.Parameters.AddWithValue("@intDeezerID", track.DeezerId);
                insertCmd.Parameters.AddWithValue("@strISRC", track.ISRC);
                insertCmd.Parameters.AddWithValue("@intServiceType", serviceType);

                var task = insertCmd.ExecuteNonQueryAsync();
                taskList.Add(task);
            }
            await Task.WhenAll(taskList);
        }


        /// <summary>
        /// The delete is limited to both artist ID and service type, so tracks cached for another
        /// service stay.
        /// </summary>
        private async Task DeleteExtendedTracks(uint? artistID, MySqlConnection conn, ServiceType serviceType)
        {
            MySqlCommand cmd = new MySqlCommand(@"DELETE FROM tblArtistExtendedTopTrack WHERE intArtistID=@intArtistID AND intServiceType=@intServiceType", conn);
            cmd.Parameters.AddWithValue("@intArtistID", artistID);
            cmd.Parameters.AddWithValue("@intServiceType", serviceType);
            await cmd.ExecuteNonQueryAsync();
        }

        /// <summary>
        /// For each grouped track, INSERT IGNORE adds a tblExtendedTopTracks row keyed by the
        /// track's MBID. A row that hits an existing key is skipped, so earlier values stay. It
        /// then adds any Spotify matches to tblSpotifyTrack under the same MBID. blnIsSonyTrack is
        /// always written as 0 here.
        /// </summary>
        public void CacheExtendedTopTracksForTag(string tag, List<GroupedExtendedTrack> groupedExtendedTracks)
        {
            using (var conn = DatabaseHandler.GetOpenConnection())
            {
                // One timestamp is taken before the loop, so every row written by this call gets
                // the same datFetchDate.
                var dateUpdated = DateTime.Now;

                foreach (var track in groupedExtendedTracks)
                {
                    string mbid = track.Track.Item.MBID;

                    MySqlCommand insertCmd = new MySqlCommand("INSERT IGNORE INTO tblExtendedTopTracks " +
                        "(strMBID, strTrackName, strArtistName, blnIsSonyTrack, dblDanceability, dblEnergy, dblHotness, dblLoudness, intMode, dblTempo, dblArtistFamiliarity," +
                        "dblArtistHotness, datFetchDate, strSongTypes, intDeezerID) " +
                        "VALUES (@strMBID, @strTrackName, @strArtistName, @blnIsSonyTrack, @dblDanceability, @dblEnergy, @dblHotness, @dblLoudness, @intMode, @dblTempo, " +
                        "@dblArtistFamiliarity, @dblArtistHotness, @datFetchDate, @strSongTypes, @intDeezerID)", conn);

                    insertCmd.Parameters.AddWithValue("@strMBID", mbid);
                    insertCmd.Parameters.AddWithValue("@strTrackName", track.ExtendedTrack.Title);
                    insertCmd.Parameters.AddWithValue("@strArtistName", track.ExtendedTrack.ArtistName);
                    insertCmd.Parameters.AddWithValue("@blnIsSonyTrack", 0);
                    insertCmd.Parameters.AddWithValue("@dblDanceability", track.ExtendedTrack.Danceability);
                    insertCmd.Parameters.AddWithValue("@dblEnergy", track.ExtendedTrack.Energy);
                    insertCmd.Parameters.AddWithValue("@dblHotness", track.ExtendedTrack.Hotness);
                    insertCmd.Parameters.AddWithValue("@dblLoudness", track.ExtendedTrack.Loudness);
                    insertCmd.Parameters.AddWithValue("@intMode", track.ExtendedTrack.Mode);
                    insertCmd.Parameters.AddWithValue("@dblTempo", track.ExtendedTrack.Tempo);
                    insertCmd.Parameters.AddWithValue("@dblArtistFamiliarity", track.ExtendedTrack.ArtistFamiliarity);
                    insertCmd.Parameters.AddWithValue("@dblArtistHotness", track.ExtendedTrack.ArtistHotnesss);
                    insertCmd.Parameters.AddWithValue("@datFetchDate", dateUpdated);
                    insertCmd.Parameters.AddWithValue("@strSongTypes", String.Join(",", track.ExtendedTrack.SongType));
                    insertCmd.Parameters.AddWithValue("@intDeezerID", track.ExtendedTrack.DeezerId);


                    insertCmd.ExecuteNonQuery();

                    // When a track has no Spotify matches, no tblSpotifyTrack row is written for
                    // its MBID. The inner join in FetchExtendedTopTracksForTag then leaves the
                    // track out.
                    if (track.SpotifyTracks.Any())
                    {
                        {
                            // Markets are joined with spaces, which FetchExtendedTopTracksForTag
                            // splits on. Duration goes from milliseconds to whole seconds by
                            // integer division, so 215999 ms is stored as 215.
                            MySqlCommand deezerAddCmd = new MySqlCommand(
                                $@"INSERT IGNORE INTO tblSpotifyTrack (strMBID, strSpotifyUri, strTerritoryCodes, strTrackName, strArtistName, intDuration) VALUES " + String.Join(", ", track.SpotifyTracks.Select(t =>
                                                                         $"('{MySqlHelper.EscapeString(mbid)}', '{MySqlHelper.EscapeString(t.uri)}', '{MySqlHelper.EscapeString(String.Join(" ", t.available_markets))}', '{MySqlHelper.EscapeString(t.name)}', '{MySqlHelper.EscapeString(t.artists.First().name)}', {t.duration_ms / 1000})")), conn);
                            deezerAddCmd.ExecuteNonQuery();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Builds grouped tracks for a tag by joining its top tracks to the extended and Spotify
        /// rows on MBID. A tag track with two Spotify rows yields two entries, and one with none
        /// yields nothing. Row order is not specified, because the query has no ORDER BY.
        /// </summary>
        public List<GroupedExtendedTrack> FetchExtendedTopTracksForTag(string tag)
        {
            var tracks = new List<GroupedExtendedTrack>();

            using (var conn = DatabaseHandler.GetOpenConnection())
            {
                var cmd = new MySqlCommand(
                       "SELECT t.strTag, t.fltScore, t.strArtistName, t.strName, " +
                                 "st.strSpotifyUri, st.strTerritoryCodes, st.intDuration, " +
                                 "et.strMBID, et.strTrackName, et.strArtistName, et.blnIsSonyTrack, et.dblDanceability, et.dblEnergy, et.dblHotness, et.dblLoudness, et.intMode, et.dblTempo, et.dblArtistFamiliarity, et.dblArtistHotness, et.strSongTypes, et.intDeezerID " +
                                        "FROM tblTagTopTracks AS t " +
                                        "INNER JOIN tblExtendedTopTracks AS et ON t.strMBID = et.strMBID " +
                                        "INNER JOIN tblSpotifyTrack AS st ON t.strMBID = st.strMBID " +
                                        "WHERE t.strTag=@strTag", conn);
                cmd.Parameters.AddWithValue("@strTag", tag);

                var reader = cmd.ExecuteReader();

                while (reader.Read())
                {
                    var groupedExtendedTrack = new GroupedExtendedTrack();

                    // Track fields
                    var tagName = reader.GetString(0);
                    // The tag score is read as a float here, and the cast further down truncates
                    // it, so 42.7 becomes a weight of 42.
                    var tagWeight = reader.GetFloat(1);
                    var artistName = reader.GetString(2);
                    // Title and artist name are taken from tblTagTopTracks columns 2 and 3, not
                    // from the extended-track name columns 8 and 9.
                    var trackName = reader.GetString(3);
                    var spotifyUri = reader.GetString(4);
                    var territories = reader.GetString(5);
                    var spotifyDuration = reader.GetInt32(6);

                    // Extended Track Fields
                    var mbid = reader.GetString(7);
                    // skip column 8
                    // skip column 9
                    var isSonyTrack = reader.GetBoolean(10);
                    var danceability = reader.GetDouble(11);
                    var energy = reader.GetDouble(12);
                    var hotness = reader.GetDouble(13);
                    var loudness = reader.GetDouble(14);
                    var mode = reader.GetInt32(15);
                    var tempo = reader.GetDouble(16);
                    // Only columns 17, 18 and 20 are checked for NULL. Columns 11 to 16 are read
                    // directly.
                    var artistFamiliarity = reader.IsDBNull(17) ? null : (double?)reader.GetDouble(17);
                    var artistHotness = reader.IsDBNull(18) ? null : (double?)reader.GetDouble(18);

                    long? deezerID = null;
                    if (!reader.IsDBNull(20)){
                        deezerID = reader.GetInt64(20);
                    }

                    groupedExtendedTrack.MBID = mbid;

                    groupedExtendedTrack.Track = new RankedItem<Track>(new Track(artistName, trackName), (int)tagWeight);

                    // Territories are split on spaces to undo the space join in
                    // CacheExtendedTopTracksForTag. Duration is the Spotify duration in seconds
                    // stored there.
                    groupedExtendedTrack.ExtendedTrack = new ExtendedTrack
                    {
                        Title = trackName,
                        ArtistName = artistName,
                        Territories = territories.Split(new[] { " " }, StringSplitOptions.None).ToList(),
                        SpotifyLink = new SpotifyLink(spotifyUri, false),
                        Duration = spotifyDuration,

                        IsSonyTrack = isSonyTrack,
                        Danceability = danceability,
                        Energy = energy,
                        Hotness = hotness,
                        Loudness = loudness,
                        Mode = mode,
                        Tempo = tempo,
                        ArtistFamiliarity = artistFamiliarity,
                        ArtistHotnesss = artistHotness,

                        DeezerId = deezerID
                    };

                    tracks.Add(groupedExtendedTrack);
                }
            }

            return tracks;
        }

    }
}
