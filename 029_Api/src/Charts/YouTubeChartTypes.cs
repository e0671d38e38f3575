/*
 * Chart kinds are numbered from 1, so default zero matches no member.
 */
namespace Sony.Norraro.YouTube.Charts
{
    public enum YouTubeChartType
    {
        TopSongs = 1,
        Trending = 2,
        MusicVideo = 3,
        WeeklyTopVideos = 4
    }
}
