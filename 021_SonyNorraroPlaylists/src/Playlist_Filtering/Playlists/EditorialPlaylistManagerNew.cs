/*
 * Loads and saves editorial playlists and their links to a Deezer playlist, a Spotify playlist and
 * a theme, using MySQL. Every method opens its own connection through
 * DatabaseHandler.GetOpenConnection and closes it before returning, so no state is kept between
 * calls. Both read methods run the same LEFT JOIN query and turn each row into an object through
 * BuildPlaylist, which attaches a linked object only when that object's key column is non-null.
 * Writes either change the base playlist row (insert, rename, soft delete through the Removed
 * flag) or change a link table row. The link methods read only the playlist's ID, so a new
 * playlist must first get its ID from AddPlaylist.
 */
using MySql.Data.MySqlClient;
using Sony.Norraro.Contracts;
using Sony.Norraro.Contracts.Entities;
using Sony.Norraro.Database;
using Sony.Norraro.Utility;
using Sony.Norraro.Utility.Extensions;
using System;
using System.Collections.Generic;
using System.Data;
using System.Threading.Tasks;

namespace Sony.Norraro.Playlists
{
    public class EditorialPlaylistManagerNew
    {
        /// <summary>
        /// Returns one entry per joined row, not one per playlist. A playlist linked to two Spotify
        /// playlists comes back twice with the same ID, and each copy carries one of the links.
        /// Rows marked Removed are always left out.
        /// </summary>
        public async Task<List<EditorialPlaylistNew>> GetPlaylistsAsync(Application application)
        {
            var playlists = new List<EditorialPlaylistNew>();

            using (var conn = DatabaseHandler.GetOpenConnection())
            {
                var cmd = conn.CreateCommand();
                cmd.CommandText = @"SELECT p.ID, p.ApplicationID, p.DisplayName,  dp.DeezerID, dp.Title,  psp.PriorityLevel,  sp.SpotifyUri, sp.Name, sp.Description, sp.Image, sp.OwnerId, sp.CountryCode, sp.Duration, sp.TrackCount,  t.id as themeId, t.AccentColor, t.BackgroundColor, t.HeaderBackgroundColor, t.HeaderImageUrl, t.TextColor, t.ThemeActive as ThemeActive   FROM EditorialPlaylistNew AS p  LEFT JOIN EditorialPlaylist_DeezerPlaylist AS pdp ON p.ID=pdp.EditorialPlaylistID  LEFT JOIN DeezerPlaylist AS dp ON dp.DeezerID=pdp.DeezerPlaylistID LEFT JOIN EditorialPlaylist_SpotifyPlaylist AS psp ON p.ID=psp.EditorialPlaylistID  LEFT JOIN SpotifyPlaylist AS sp ON sp.SpotifyUri=psp.SpotifyUri  LEFT JOIN EditorialPlaylist_Theme AS ept ON ept.PlaylistID=p.ID LEFT JOIN EditorialPlaylistTheme AS t ON t.ID=ept.ThemeID  WHERE p.Removed = 0 AND (@applicationID IS NULL OR ApplicationId=@applicationID) ";
                // When no application is given, the null-conditional passes null. The query's
                // "@applicationID IS NULL" branch then matches every application, so non-removed
                // playlists of all applications are returned.
                cmd.Parameters.AddWithValue("@applicationId", application?.ID);

                var sqlReader = await cmd.ExecuteReaderAsync();
                while (await sqlReader.ReadAsync())
                {
                    EditorialPlaylistNew p = BuildPlaylist(sqlReader);
                    playlists.Add(p);
                }
                conn.Close();
            }
            return playlists;
        }

        /// <summary>
        /// Maps the reader's current row without advancing it. Columns are looked up by name, so
        /// they must match the aliases that both SELECT statements project. The base columns are
        /// always read. The Deezer, Spotify and theme parts come from LEFT JOINs and are attached
        /// only when their key column holds a value.
        /// </summary>
        private static EditorialPlaylistNew BuildPlaylist(System.Data.Common.DbDataReader sqlReader)
        {
            int id = (Int32)sqlReader["id"];
            int applicationId = (Int32)sqlReader["applicationId"];
            var displayName = sqlReader["DisplayName"] as string;

            var p = new EditorialPlaylistNew
            {
                ID = id,
                ApplicationID = applicationId,
                DisplayName = displayName
            };

            // With no Deezer link, the joined columns are DBNull. Casting DBNull to int would
            // throw, so the ID is checked before it is read.
            if (!sqlReader.IsDBNull(sqlReader.GetOrdinal("deezerID")))
            {
                int deezerId = (int)sqlReader["deezerID"];
                string title = sqlReader["Title"] as string;

                DeezerPlaylist dpl = new DeezerPlaylist
                {
                    DeezerId = deezerId,
                    Title = title
                };
                p.DeezerPlaylist = dpl;
            }

            if (!sqlReader.IsDBNull(sqlReader.GetOrdinal("SpotifyUri")))
            {
                // PriorityLevel comes from the link row but is copied onto the editorial playlist
                // itself. It is read only when the joined SpotifyPlaylist row exists. A link whose
                // URI has no matching SpotifyPlaylist row therefore leaves both the priority and
                // SpotifyPlaylist at their defaults.
                p.SpotifyPriorityLevel = (int)sqlReader["PriorityLevel"];
                string pid = sqlReader["SpotifyUri"] as string;
                string pn = sqlReader["name"] as string;

                SpotifyPlaylist spl = new SpotifyPlaylist
                {
                    PlaylistUri = pid,
                    Name = pn,
                    Image = sqlReader["Image"] as string,
                    CountryCode = sqlReader["CountryCode"] as string,
                    Description = sqlReader["Description"] as string
                };
                p.SpotifyPlaylist = spl;
            }

            // "as int?" gives null both for DBNull and for a boxed value of any type other than
            // Int32. The theme is therefore attached only when a joined theme ID arrives as a
            // 32-bit integer.
            var themeId = sqlReader["ThemeId"] as int?;
            if (themeId.HasValue)
            {
                var acc = sqlReader["AccentColor"] as string;
                var bg = sqlReader["BackgroundColor"] as string;
                var hbg = sqlReader["HeaderBackgroundColor"] as string;
                var himg = sqlReader["HeaderImageUrl"] as string;
                var textc = sqlReader["TextColor"] as string;
                var active = sqlReader.GetBoolean(sqlReader.GetOrdinal("ThemeActive"));

                p.Theme = new Contracts.Entities.EditorialPlaylistTheme
                {
                    ID = themeId.Value,
                    AccentColor = acc,
                    BackgroundColor = bg,
                    HeaderBackgroundColor = hbg,
                    HeaderImageUrl = himg,
                    TextColor = textc,
                    ThemeActive = active

                };
            }

            return p;
        }

        /// <summary>
        /// Inserts only the application and display name, then writes the generated key back into
        /// the same object. The object it returns is the argument, now carrying its new ID.
        /// </summary>
        public EditorialPlaylistNew AddPlaylist(EditorialPlaylistNew editorialPlaylist)
        {
            using (var conn = DatabaseHandler.GetOpenConnection())
            {
                var cmd = conn.CreateCommand();
                cmd.CommandText = "INSERT INTO EditorialPlaylistNew (ApplicationID, DisplayName) VALUES (@applicationId, @displayName)";
                cmd.Parameters.AddWithValue("@applicationId", editorialPlaylist.ApplicationID);
                cmd.Parameters.AddWithValue("@displayName", editorialPlaylist.DisplayName);

                cmd.ExecuteNonQuery();

                // LastInsertedId is the auto-increment value of the INSERT just run on this
                // command. It is a long and is narrowed to the int ID property.
                var newId = cmd.LastInsertedId;
                editorialPlaylist.ID = (int)newId;

                conn.Close();

            }

            return editorialPlaylist;
        }

        /// <summary>
        /// Changes only DisplayName. The application ID and links are left as they are. The WHERE
        /// clause does not check Removed, so a soft-deleted playlist can also be renamed. An
        /// unknown ID matches no row and raises no error.
        /// </summary>
        public void UpdatePlaylist(EditorialPlaylistNew editorialPlaylist)
        {
            using (var conn = DatabaseHandler.GetOpenConnection())
            {
                var cmd = conn.CreateCommand();
                cmd.CommandText = "UPDATE EditorialPlaylistNew SET DisplayName = @displayName WHERE ID=@id";
                cmd.Parameters.AddWithValue("@displayName", editorialPlaylist.DisplayName);
                cmd.Parameters.AddWithValue("@Id", editorialPlaylist.ID);

                cmd.ExecuteNonQuery();

                conn.Close();
            }
        }

        /// <summary>
        /// Soft delete: the row and its Deezer, Spotify and theme links stay in place, and the read
        /// queries hide the row through "Removed = 0". Calling this twice, or with an unknown ID,
        /// has no further effect.
        /// </summary>
        public void DeletePlaylist(int id)
        {
            using (var conn = DatabaseHandler.GetOpenConnection())
            {
                var cmd = conn.CreateCommand();
                cmd.CommandText = "UPDATE EditorialPlaylistNew SET Removed=1 WHERE Id=@Id";
                cmd.Parameters.AddWithValue("@Id", id);

                cmd.ExecuteNonQuery();

                conn.Close();
            }
        }

        /// <summary>
        /// Returns null when the ID is unknown or the playlist is removed. When several joined rows
        /// match, only the first one read is mapped. With no ORDER BY, which link shows up is not
        /// fixed.
        /// </summary>
        public async Task<EditorialPlaylistNew> GetPlaylistAsync(int id)
        {
            EditorialPlaylistNew editorialPlaylist = null;

            using (var conn = DatabaseHandler.GetOpenConnection())
            {
                var cmd = conn.CreateCommand();
                cmd.CommandText = "SELECT p.ID, p.ApplicationID, p.DisplayName,  dp.DeezerID, dp.Title,  psp.PriorityLevel,  sp.SpotifyUri, sp.Name, sp.Description, sp.Image, sp.OwnerId, sp.CountryCode, sp.Duration, sp.TrackCount,  t.id as themeId, t.AccentColor, t.BackgroundColor, t.HeaderBackgroundColor, t.HeaderImageUrl, t.TextColor, t.ThemeActive as ThemeActive   FROM EditorialPlaylistNew AS p  LEFT JOIN EditorialPlaylist_DeezerPlaylist AS pdp ON p.ID=pdp.EditorialPlaylistID  LEFT JOIN DeezerPlaylist AS dp ON dp.DeezerID=pdp.DeezerPlaylistID LEFT JOIN EditorialPlaylist_SpotifyPlaylist AS psp ON p.ID=psp.EditorialPlaylistID  LEFT JOIN SpotifyPlaylist AS sp ON sp.SpotifyUri=psp.SpotifyUri  LEFT JOIN EditorialPlaylist_Theme AS ept ON ept.PlaylistID=p.ID LEFT JOIN EditorialPlaylistTheme AS t ON t.ID=ept.ThemeID  WHERE p.Removed = 0 AND p.ID=@playlistId ";
                cmd.Parameters.AddWithValue("@playlistId", id);

                var sqlReader = await cmd.ExecuteReaderAsync();
                if (await sqlReader.ReadAsync())
                {
                    editorialPlaylist = BuildPlaylist(sqlReader);
                }

                conn.Close();
            }

            return editorialPlaylist;
        }

        /// <summary>
        /// The priority is taken from editorialPlaylist.SpotifyPriorityLevel, so set it before
        /// calling. If the insert collides with an existing key in the link table, only
        /// PriorityLevel is rewritten on that row.
        /// </summary>
        public void ConnectToSpotifyPlaylist(EditorialPlaylistNew editorialPlaylist, string spotifyUri)
        {
            using (var conn = DatabaseHandler.GetOpenConnection())
            {
                var cmd = conn.CreateCommand();
                cmd.CommandText = "INSERT INTO EditorialPlaylist_SpotifyPlaylist (EditorialPlaylistId, SpotifyUri, PriorityLevel) VALUES (@editorialPlaylistId, @spotifyUri, @priorityLevel) ON DUPLICATE KEY UPDATE PriorityLevel=@PriorityLevel";
                cmd.Parameters.AddWithValue("@editorialPlaylistId", editorialPlaylist.ID);
                cmd.Parameters.AddWithValue("@spotifyUri", spotifyUri);
                cmd.Parameters.AddWithValue("@priorityLevel", editorialPlaylist.SpotifyPriorityLevel);

                cmd.ExecuteNonQuery();

                conn.Close();
            }
        }

        /// <summary>
        /// INSERT IGNORE skips a row that would duplicate a key, so linking the same pair twice
        /// leaves a single link and raises no error.
        /// </summary>
        public void ConnectToDeezerPlaylist(EditorialPlaylistNew editorialPlaylist, int deezerPlaylistId)
        {
            using (var conn = DatabaseHandler.GetOpenConnection())
            {
                var cmd = conn.CreateCommand();
                cmd.CommandText = "INSERT IGNORE INTO EditorialPlaylist_DeezerPlaylist (EditorialPlaylistId, DeezerPlaylistId) VALUES (@editorialPlaylistId, @deezerPlaylistId)";
                cmd.Parameters.AddWithValue("@editorialPlaylistId", editorialPlaylist.ID);
                cmd.Parameters.AddWithValue("@deezerPlaylistId", deezerPlaylistId);

                cmd.ExecuteNonQuery();

                conn.Close();
            }
        }

        /// <summary>
        /// Deletes every Deezer link of this playlist, whichever Deezer playlist it points to. Only
        /// the playlist's ID is used.
        /// </summary>
        public void DisconnectFromDeezerPlaylist(EditorialPlaylistNew editorialPlaylist)
        {
            using (var conn = DatabaseHandler.GetOpenConnection())
            {
                var cmd = conn.CreateCommand();
                cmd.CommandText = "DELETE FROM EditorialPlaylist_DeezerPlaylist WHERE editorialPlaylistId=@editorialPlaylistId";
                cmd.Parameters.AddWithValue("@editorialPlaylistId", editorialPlaylist.ID);

                cmd.ExecuteNonQuery();

                conn.Close();
            }
        }

        /// <summary>
        /// Deletes every Spotify link of this playlist, along with the priority level stored on
        /// those link rows.
        /// </summary>
        public void DisconnectFromSpotifyPlaylist(EditorialPlaylistNew editorialPlaylist)
        {
            using (var conn = DatabaseHandler.GetOpenConnection())
            {
                var cmd = conn.CreateCommand();
                cmd.CommandText = "DELETE FROM EditorialPlaylist_SpotifyPlaylist WHERE editorialPlaylistId=@editorialPlaylistId";
                cmd.Parameters.AddWithValue("@editorialPlaylistId", editorialPlaylist.ID);

                cmd.ExecuteNonQuery();

                conn.Close();
            }
        }

        /// <summary>
        /// Links the playlist to theme.ID. If a link row already collides on its key, the theme ID
        /// on that row is replaced, so re-calling this switches the theme.
        /// </summary>
        public void SetEditorialPlaylistTheme(EditorialPlaylistNew playlist, EditorialPlaylistTheme theme)
        {
            using (var conn = DatabaseHandler.GetOpenConnection())
            {
                var cmd = conn.CreateCommand();
                cmd.CommandText = "INSERT INTO EditorialPlaylist_Theme (PlaylistID, ThemeID) VALUES (@playlistId, @themeId)" +
                    "ON DUPLICATE KEY UPDATE themeId=@themeId";
                cmd.Parameters.AddWithValue("@PlaylistID", playlist.ID);
                cmd.Parameters.AddWithValue("@ThemeID", theme.ID);

                cmd.ExecuteNonQuery();

                conn.Close();
            }
        }

        /// <summary>
        /// Runs synchronously, unlike the playlist reads. The reader is handed to
        /// EditorialPlaylistTheme.FromReader before any Read call, so that method decides how the
        /// result rows become the returned theme.
        /// </summary>
        public EditorialPlaylistTheme GetEditorialPlaylistTheme(EditorialPlaylistNew playlist)
        {
            EditorialPlaylistTheme editorialPlaylistTheme = null;

            using (var conn = DatabaseHandler.GetOpenConnection())
            {
                var cmd = conn.CreateCommand();
                cmd.CommandText = "SELECT t.* " +
                            "FROM EditorialPlaylistTheme AS t " +
                            "INNER JOIN EditorialPlaylist_Theme AS et ON et.ThemeID=t.ID " +
                            "WHERE et.PlaylistID=@playlistId";
                cmd.Parameters.AddWithValue("@PlaylistID", playlist.ID);
                editorialPlaylistTheme = EditorialPlaylistTheme.FromReader(cmd.ExecuteReader());
                conn.Close();
            }

            return editorialPlaylistTheme;
        }
    }
}
