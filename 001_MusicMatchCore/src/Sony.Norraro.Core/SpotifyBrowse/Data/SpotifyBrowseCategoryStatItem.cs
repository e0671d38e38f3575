/*
 * One browse appearance of a playlist, built by BuildSpotifyBrowseCategoryStatItem: market,
 * category, date, current and peak position, playlist URI and name, plus owner, Buzz and
 * category-name fields that stay null when the joins found nothing.
 */
using System;

namespace Sony.Norraro.Core.SpotifyBrowse.Data
{
    public class SpotifyBrowseCategoryStatItem
    {
        public string Market { get; set; }
        public string CategoryId { get; set; }
        public string CategoryName { get; set; }
        public DateTime Date { get; set; }
        public int Position { get; set; }
        public int PeakPosition {get;set;}
        public string PlaylistUri { get; set; }
        public string PlaylistName { get; set; }
        public string OwnerUsername { get; set; }
        public int? BuzzCategoryId { get; set; }
        public string BuzzCategoryName { get; set; }
    }
}
