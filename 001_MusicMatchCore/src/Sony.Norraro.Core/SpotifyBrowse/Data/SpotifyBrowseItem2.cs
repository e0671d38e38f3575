/*
 * PetaPoco row for tblSpotifyBrowseFeaturedPlaylist2: a playlist at a given position for a market,
 * category and date.
 */
using System;
using PetaPoco;

namespace Sony.Norraro.Core.SpotifyBrowse.Data
{
    [TableName("tblSpotifyBrowseFeaturedPlaylist2")]
    public class SpotifyBrowseItem2
    {
        public string Market { get; set; }

        public string Category { get; set; }

        public DateTime Date { get; set; }

        public int Position { get; set; }

        public string PlaylistId { get; set; }

        public string PlaylistName { get; set; }
    }
}
