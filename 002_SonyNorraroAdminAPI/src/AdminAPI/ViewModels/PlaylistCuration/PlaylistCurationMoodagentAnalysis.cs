/*
 * Pairs a curation playlist item with its Moodagent PlaylistItem and a list of browse view models
 * nested in PlaylistCurationModule.
 */
namespace Sony.Norraro.AdminAPI.ViewModels.PlaylistCuration
{
    using Sony.Norraro.AdminAPI.Modules;
    using Sony.Norraro.Core.Moodagent;

    public class PlaylistCurationMoodagentAnalysis
    {
        public PlaylistCurationPlaylistItemViewModel Playlist { get; set; }
        public PlaylistItem Moodagent { get; set; }

        public System.Collections.Generic.List<PlaylistCurationModule.SpotifyBrowseViewModel> Browse { get; set; }
    }
}
