/*
 * Links a track to a playlist and country, with an optional Position.
 */
namespace Sony.Norraro.AdminAPI.ViewModels.BestOfTheWeek
{
    public class BestOfTheWeekTrackPlaylistReference
    {
        public string PlaylistId { get; set; }
        public string CountryCode { get; set; }
        public int? Position { get; set; }
    }
}
