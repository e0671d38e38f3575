namespace Sony.Norraro.AdminAPI.ViewModels.PlaylistCuration
{
    using Sony.Norraro.Core.Definitions;

    public class PlaylistCurationAnalysis
    {
        public EditorialPlaylistViewModel Playlist { get; set; }

        public PlaylistMatchScore PlaylistMatchScore { get; set; }
    }
}
