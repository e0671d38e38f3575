/*
 * Holds a playlist's last-update info: a string Date and an optional Added timestamp.
 */
using System;

namespace Sony.Norraro.AdminAPI.ViewModels.BestOfTheWeek
{
    public class BestOfTheWeekPlaylistLastUpdatedViewModel
    {
        public string PlaylistId { get; set; }
        public string Date { get; set; }
        public DateTime? Added { get; set; }
    }
}
