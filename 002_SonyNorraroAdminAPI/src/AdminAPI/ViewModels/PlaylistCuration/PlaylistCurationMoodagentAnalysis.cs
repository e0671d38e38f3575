namespace Sony.Norraro.AdminAPI.ViewModels.PlaylistCuration
{
    using Sony.Norraro.AdminAPI.Modules;

    public class PlaylistCurationMoodagentAnalysis
    {
        public PlaylistCurationPlaylistItemViewModel Playlist { get; set; }
        public PlaylistItem Moodagent { get; set; }

        public System.Collections.Generic.List<PlaylistCurationModule.SpotifyBrowseViewModel> Browse { get; set; }
    }
}
