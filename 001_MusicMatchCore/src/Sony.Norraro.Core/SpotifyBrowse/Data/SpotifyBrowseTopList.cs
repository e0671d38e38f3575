/*
 * Carries a category's SpotifyBrowseTopListItem list together with SonyAmounts counts overall and
 * per bracket and an OwnerAmount spread, alongside ApplicationId, CategoryId and CategoryName.
 */
using System;
using System.Collections.Generic;
using Sony.Norraro.Contracts.Entities;

namespace Sony.Norraro.Core.SpotifyBrowse.Data
{
    public class SpotifyBrowseTopList
    {
        public int ApplicationId { get; set; }
        public string CategoryId { get; set; } 
        public string CategoryName { get; set; }
        public SonyAmounts SonyPlaylists { get; set; }
        public SonyAmounts SonyPlaylistsInFirstBracket { get; set; }
        public SonyAmounts SonyPlaylistsInSecondBracket { get; set; }
        public SonyAmounts SonyPlaylistsAfterBrackets { get; set; }
        public List<SpotifyBrowseTopListItem> Items { get; set; }
        public List<OwnerAmount> OwnerSpread { get; set; }

    }
}
