/*
 * Per-category counterpart of SpotifyBrowseCategoryOverallStats: category id and name, its
 * playlist count, and SonyAmounts counts overall and for each bracket field.
 */
namespace Sony.Norraro.Core.SpotifyBrowse.Data
{
    public class SpotifyBrowseCategoryStat
    {
        public string CategoryId { get; set; }
        public string CategoryName { get; set; }
        public int PlaylistCount { get; set; }
        public SonyAmounts SonyPlaylists { get; set; }
        public SonyAmounts SonyPlaylistsInFirstBracket { get; set; }
        public SonyAmounts SonyPlaylistsInSecondBracket { get; set; }
        public SonyAmounts SonyPlaylistsAfterBrackets { get; set; }

    }
}
