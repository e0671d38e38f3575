/*
 * Lists three time-range choices numbered 0 to 2, from short to long term.
 */
namespace Sony.Norraro.SpotifyWebAPI.Model
{
    public enum MyTopTimeRange
    {
        short_term = 0,
        medium_term = 1,
        long_term = 2
    }
}
