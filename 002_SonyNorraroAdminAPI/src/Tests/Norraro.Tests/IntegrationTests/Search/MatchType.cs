/*
 * Defines seven match kinds, each pinned to an explicit integer from 0 to 6.
 */
namespace Sony.Norraro.AdminAPI.ViewModels.PlaylistCuration
{
    public enum MatchType : int
    {
        Tag = 0,
        Artist = 1,
        SimilarArtist = 2,
        Attribute = 3,
        Frontline = 4,
        TrackPopularity = 5,
        ExistingTrack = 6
    }
}
