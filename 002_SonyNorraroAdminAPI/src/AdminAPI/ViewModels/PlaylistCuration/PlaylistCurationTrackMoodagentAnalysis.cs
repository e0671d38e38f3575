/*
 * Pairs a curation track item with its Moodagent TrackItem.
 */
using Sony.Norraro.Core.Moodagent;

namespace Sony.Norraro.AdminAPI.ViewModels.PlaylistCuration
{
    public class PlaylistCurationTrackMoodagentAnalysis
    {
        public PlaylistCurationTrackItemViewModel Track { get; set; }
        public TrackItem Moodagent { get; set; }
    }
}
