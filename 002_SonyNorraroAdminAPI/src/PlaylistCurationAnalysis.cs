/*
 * Pairs an editorial playlist view model with its PlaylistMatchScore.
 */
namespace Sony.Norraro.AdminAPI.ViewModels.PlaylistCuration
{

    public class PlaylistCurationAnalysis
    {
        public EditorialPlaylistViewModel Playlist { get; set; }

        public PlaylistMatchScore PlaylistMatchScore { get; set; }
    }
}
