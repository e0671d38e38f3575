/*
 * A paginated list of track analyses together with a single playlist item.
 */
using Sony.Norraro.Contracts.Entities;

namespace Sony.Norraro.AdminAPI.ViewModels.PlaylistCuration
{
    public class MoodagentTrackRecommendationViewModel : PaginatedContent<PlaylistCurationTrackMoodagentAnalysis>
    {
        public PlaylistCurationPlaylistItemViewModel Playlist { get; set; }
    }
}
