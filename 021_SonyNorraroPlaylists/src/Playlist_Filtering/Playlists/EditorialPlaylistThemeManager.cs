/*
 * Writes editorial playlist themes to the EditorialPlaylistTheme table, and the playlist manager
 * links these themes to playlists by ID. AddTheme inserts a row and UpdateTheme rewrites one row
 * chosen by ID. Each of these opens and closes its own connection from DatabaseHandler.
 */
using Sony.Norraro.Contracts.Entities;
using Sony.Norraro.Database;
using System.Collections.Generic;




namespace Sony.Norraro.Playlists
{
    public class EditorialPlaylistThemeManager
    {
        /// <summary>
        /// Inserts accent, background, header background, header image and active flag. The
        /// argument is returned as given: its ID is not filled from the insert, so a caller that
        /// needs the new ID cannot get it from this return value.
        /// </summary>
        public EditorialPlaylistTheme AddTheme(EditorialPlaylistTheme theme)
        {
            using (var conn = DatabaseHandler.GetOpenConnection())
            {
                var cmd = conn.CreateCommand();
                cmd.CommandText = "INSERT INTO EditorialPlaylistTheme (AccentColor, BackgroundColor, HeaderBackgroundColor, HeaderImageUrl,ThemeActive) VALUES (@AccentColor, @BackgroundColor, @HeaderBackgroundColor, @HeaderImageUrl, @ThemeActive)";

                cmd.Parameters.AddWithValue("@AccentColor", theme.AccentColor);
                cmd.Parameters.AddWithValue("@BackgroundColor", theme.BackgroundColor);
                cmd.Parameters.AddWithValue("@HeaderBackgroundColor", theme.HeaderBackgroundColor);
                cmd.Parameters.AddWithValue("@HeaderImageUrl", theme.HeaderImageUrl);
                cmd.Parameters.AddWithValue("@ThemeActive", theme.ThemeActive);

                cmd.ExecuteNonQuery();
                conn.Close();
            }

            return theme;
        }

        public List<EditorialPlaylistTheme> GetEditorialPlaylistThemes()
        {
            return new List<EditorialPlaylistTheme>();
        }

        public void DeleteTheme(EditorialPlaylistTheme theme)
        {
            
        }

        /// <summary>
        /// Overwrites the same five columns on the row whose ID equals theme.ID. Any row not
        /// matching that ID is untouched. An unknown ID updates nothing and raises no error.
        /// </summary>
        public void UpdateTheme(EditorialPlaylistTheme theme)
        {
            using (var conn = DatabaseHandler.GetOpenConnection())
            {
                var cmd = conn.CreateCommand();
                cmd.CommandText = "UPDATE EditorialPlaylistTheme SET AccentColor=@AccentColor, BackgroundColor=@BackgroundColor, HeaderBackgroundColor=@HeaderBackgroundColor, HeaderImageUrl=@HeaderImageUrl,ThemeActive=@ThemeActive WHERE ID=@themeID";

                cmd.Parameters.AddWithValue("@AccentColor", theme.AccentColor);
                cmd.Parameters.AddWithValue("@BackgroundColor", theme.BackgroundColor);
                cmd.Parameters.AddWithValue("@HeaderBackgroundColor", theme.HeaderBackgroundColor);
                cmd.Parameters.AddWithValue("@HeaderImageUrl", theme.HeaderImageUrl);
                cmd.Parameters.AddWithValue("@ThemeActive", theme.ThemeActive);
                cmd.Parameters.AddWithValue("@ThemeId", theme.ID);

                cmd.ExecuteNonQuery();
                conn.Close();
            }
            
        }
    }
}
