/*
 * Identifies a playlist by its id and storefront, the pair used in track-list cache keys.
 */
namespace Sony.Norraro.AppleMusic.BestOfTheWeek.Caching.Models
{
    public class BestOfTheWeekPlaylistReference
    {
        public string PlaylistId { get; set; }

        public string Storefront { get; set; }
    }
}
