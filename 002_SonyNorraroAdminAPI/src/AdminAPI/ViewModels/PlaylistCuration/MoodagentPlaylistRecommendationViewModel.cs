/*
 * A paginated list of playlist analyses together with a single track item.
 */
namespace Sony.Norraro.AdminAPI.ViewModels.PlaylistCuration
{
    using Sony.Norraro.Contracts.Entities;

    public class MoodagentPlaylistRecommendationViewModel : PaginatedContent<PlaylistCurationMoodagentAnalysis>
    {
        public PlaylistCurationTrackItemViewModel Track { get; set; }
    }
}
