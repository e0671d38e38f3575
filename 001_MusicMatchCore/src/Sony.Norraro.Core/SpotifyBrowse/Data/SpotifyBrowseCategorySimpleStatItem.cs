/*
 * Lightweight row from GetSpotifyBrowsePlaylistsSimpleItemAsync: market, category, date and chart
 * position only, without playlist or owner details.
 */
using System;

namespace Sony.Norraro.Core.SpotifyBrowse.Data
{
    public class SpotifyBrowseCategorySimpleStatItem
    {
        public string Market { get; set; }
        public string CategoryId { get; set; }
        public DateTime Date { get; set; }
        public int Position { get; set; }

   }
}
