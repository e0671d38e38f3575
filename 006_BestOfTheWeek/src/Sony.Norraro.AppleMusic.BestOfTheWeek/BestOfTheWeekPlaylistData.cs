/*
 * Summary row for one playlist in one storefront: its name and the date of its newest stored
 * tracks.
 */
using System;

namespace Sony.Norraro.AppleMusic.BestOfTheWeek
{
    public class BestOfTheWeekPlaylistData
    {
        public string PlaylistId { get; set; }
        public string Storefront { get; set; }
        public string Name { get; set; }
        public DateTime FridayLastUpdatedDate { get; set; }
    }
}
