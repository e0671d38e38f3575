/*
 * Theme colours and header image for a playlist, built by hand from a DbDataReader row rather than
 * by PetaPoco.
 */
using System.Data.Common;

namespace Sony.Norraro.Contracts.Entities
{
    public class EditorialPlaylistTheme
    {
        public string AccentColor { get; set; }

        public string BackgroundColor { get; set; }

        public string HeaderBackgroundColor { get; set; }

        public string HeaderImageUrl { get; set; }

        public string TextColor { get; set; }

        public bool ThemeActive { get; set; }

        public int ID { get; set; }

        /// <summary>
        /// HasRows does not advance the reader, so the caller must call Read first. Values then
        /// come from ordinals 0 to 6 with no null checks. Returns null when the result set is
        /// empty.
        /// </summary>
        public static EditorialPlaylistTheme FromReader(DbDataReader reader)
        {
            if (reader.HasRows)
                return new EditorialPlaylistTheme()
                {
                    ID = reader.GetInt32(0),
                    AccentColor = reader.GetString(1),
                    BackgroundColor = reader.GetString(2),
                    HeaderBackgroundColor = reader.GetString(3),
                    HeaderImageUrl = reader.GetString(4),
                    TextColor = reader.GetString(5),
                    ThemeActive = reader.GetBoolean(6)
                };

            return null;
        }
    }
}
