/*
 * Best of the Week playlist summary; FridayLastUpdatedDate is a string, not a DateTime.
 */
namespace Sony.Norraro.AdminAPI.ViewModels.BestOfTheWeek
{
    public class BestOfTheWeekPlaylistViewModel
    {
        public string PlaylistId { get; set; }
        public string Name { get; set; }
        public string CountryCode { get; set; }
        public string FridayLastUpdatedDate { get; set; }
    }
}
