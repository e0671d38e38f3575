/*
 * Aggregate for one Date: a total playlist count, SonyAmounts totals overall, in the first
 * bracket, in the second bracket and after the brackets, per-category stats keyed by string, and
 * an OwnerAmount spread list.
 */
using System;
using System.Collections.Generic;

namespace Sony.Norraro.Core.SpotifyBrowse.Data
{
    public class SpotifyBrowseCategoryOverallStats
    {
        public int TotalPlaylistCount { get; set; }
        public SonyAmounts TotalSonyPlaylists { get; set; }
        public SonyAmounts TotalSonyPlaylistsInFirstBracket { get; set; }
        public SonyAmounts TotalSonyPlaylistsInSecondBracket { get; set; }
        public SonyAmounts TotalSonyPlaylistsAfterBrackets { get; set; }
        public DateTime Date { get; set; }
        public Dictionary<string, SpotifyBrowseCategoryStat> CategoryStats { get; set; }

        public List<OwnerAmount> OwnerSpread { get; set; }
    }
}
