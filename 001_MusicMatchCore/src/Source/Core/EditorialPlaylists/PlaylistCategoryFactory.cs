/*
 * Reads and writes playlist categories, their links to editorial playlists, and category icons in
 * the database. Reads go through PetaPocoRepository.ReadOnlyInstance or a read-only connection,
 * and writes go through PetaPocoRepository.Instance or a writable connection. Most methods are a
 * single query; the async batch read maps rows by hand, and SetCategories rewrites a playlist's
 * links inside one transaction. The class holds no state and does no caching.
 */
using MySql.Data.MySqlClient;
using PetaPoco;
using PetaPoco.Business;
using Sony.Norraro.Contracts.Entities;

namespace Sony.Norraro.Core.EditorialPlaylists
{
    using System.Collections.Generic;
    using System.Data.Common;
    using System.Linq;
    using System.Threading.Tasks;
    using Sony.Norraro.Database;

    public class PlaylistCategoryFactory
    {
        internal PlaylistCategory SaveCategory(PlaylistCategory playlistCategory)
        {
            return PetaPocoRepository.Instance.Upsert(playlistCategory);
        }

        internal List<PlaylistCategory> GetPlaylistCategories(Application application)
        {
            // Returns the categories whose applicationId matches the application's ID.
            return PetaPocoRepository.ReadOnlyInstance.Fetch<PlaylistCategory>("WHERE applicationId=@0", application.ID);
        }

        internal List<PlaylistCategory> GetCategories(EditorialPlaylist playlist)
        {
            // Joins through the link table, so only categories linked to this playlist are
            // returned.
            var sql = "SELECT c.* " +
                      "FROM tblPlaylistCategory AS c " +
                      "INNER JOIN tblPlaylistCategoryPlaylist AS p ON c.Id=p.categoryId " +
                      "WHERE p.playlistId=@0";

            return PetaPocoRepository.ReadOnlyInstance.Fetch<PlaylistCategory>(sql, playlist.ID);
        }

        public async Task<Dictionary<int, List<PlaylistCategory>>> GetCategoriesAsync(IEnumerable<EditorialPlaylist> playlists)
        {
            var playlistCategories = new Dictionary<int, List<PlaylistCategory>>();

            using (var conn = await DatabaseHandler.GetOpenReadOnlyConnectionAsync())
            {
                var cmd = conn.CreateCommand();
                // Column 0 is the playlist ID, and the category columns follow from column 1 in
                // table order, which MapPlaylistCategory depends on.
                string sql = "SELECT p.playlistId, c.* " +
                             "FROM tblPlaylistCategory AS c " +
                             "INNER JOIN tblPlaylistCategoryPlaylist AS p ON c.Id=p.categoryId " +
                             "WHERE p.playlistId IN ({0})";

                // The integer IDs are joined with commas into the IN list. With no playlists the
                // list would be empty, and the manager calls this only when at least one playlist
                // is uncached.
                var idString = string.Join(",", playlists.Select(p => p.ID));

                cmd.CommandText = string.Format(sql, idString);
                var reader = await cmd.ExecuteReaderAsync();

                // Rows are grouped by playlist ID; a playlist with no linked categories gets no
                // key at all.
                while (await reader.ReadAsync())
                {
                    var id = reader.GetInt32(0);
                    var category = this.MapPlaylistCategory(reader, 1);
                    if (playlistCategories.ContainsKey(id))
                    {
                        playlistCategories[id].Add(category);
                    }
                    else
                    {
                        playlistCategories.Add(id, new List<PlaylistCategory> { category });
                    }
                }
            }

            return playlistCategories;
        }

        /// <summary>
        /// Maps nine columns starting at offset; with offset 1, ID comes from column 1 and
        /// PlaylistCategoryIconId from column 9. ID, ApplicationId, Active and Order are read
        /// without a null check, while the text columns and the icon ID turn database nulls into
        /// null.
        /// </summary>
        private PlaylistCategory MapPlaylistCategory(DbDataReader reader, int offset)
        {
            return new PlaylistCategory
            {
                ID = reader.GetInt32(0 + offset),
                Name = !reader.IsDBNull(1 + offset) ? reader.GetString(1 + offset) : null,
                Icon = !reader.IsDBNull(2 + offset) ? reader.GetString(2 + offset) : null,
                ApplicationId = reader.GetInt32(3 + offset),
                Active = reader.GetBoolean(4 + offset),
                Order = reader.GetInt32(5 + offset),
                Description = !reader.IsDBNull(6 + offset) ? reader.GetString(6 + offset) : null,
                PredefinedIconName = !reader.IsDBNull(7 + offset) ? reader.GetString(7 + offset) : null,
                PlaylistCategoryIconId = reader.IsDBNull(8 + offset) ? (int?) null : reader.GetInt32(8 + offset),
            };
        }

        internal void SetCategories(EditorialPlaylist playlist, List<PlaylistCategory> categories)
        {
            using (MySqlConnection conn = DatabaseHandler.GetOpenConnection())
            {
                // Deletes every existing link for the playlist and then inserts one link per
                // category, committing both steps together. An empty list leaves the playlist with
                // no categories.
                MySqlTransaction transaction = conn.BeginTransaction();
                MySqlCommand cmd = conn.CreateCommand();
                cmd.CommandText = "DELETE FROM tblPlaylistCategoryPlaylist WHERE playlistId = @playlistId";
                cmd.Parameters.AddWithValue("@playlistId", playlist.ID);

                cmd.ExecuteNonQuery();

                foreach (PlaylistCategory category in categories)
                {
                    MySqlCommand cmd2 = conn.CreateCommand();
                    cmd2.CommandText = "INSERT INTO tblPlaylistCategoryPlaylist (categoryId, playlistId) VALUES (@categoryId, @playlistId)";
                    cmd2.Parameters.AddWithValue("@playlistId", playlist.ID);
                    cmd2.Parameters.AddWithValue("@categoryId", category.ID);

                    cmd2.ExecuteNonQuery();
                }
                transaction.Commit();
            }
        }

        internal PlaylistCategory GetCategory(int id)
        {
            return PetaPocoRepository.ReadOnlyInstance.SingleOrDefault<PlaylistCategory>(id);
        }

        internal List<EditorialPlaylist> GetPlaylists(PlaylistCategory existingCategory)
        {
            // Playlists flagged with blnRemoved are left out.
            var sql = new Sql("SELECT * " +
                 "FROM tblEditorialPlaylist AS p " +
                 "INNER JOIN tblPlaylistCategoryPlaylist AS cp ON p.intId=cp.playlistId " +
                 "WHERE p.blnRemoved = 0 AND cp.categoryId=@0", existingCategory.ID);
            return PetaPocoRepository.ReadOnlyInstance.Fetch<EditorialPlaylist>(sql);
        }

        internal void DeleteCategory(PlaylistCategory existingCategory)
        {
            PetaPocoRepository.Instance.Delete(existingCategory);
        }

        internal List<PlaylistCategoryIcon> GetIcons()
        {
            // Returns every stored icon, with no filter.
            return PetaPocoRepository.ReadOnlyInstance.Fetch<PlaylistCategoryIcon>();
        }

        internal PlaylistCategoryIcon SaveIcon(PlaylistCategoryIcon icon)
        {
            return PetaPocoRepository.Instance.Upsert(icon);
        }

        internal void DeleteIcon(PlaylistCategoryIcon icon)
        {
            PetaPocoRepository.Instance.Delete(icon);
        }
    }
}
