/*
 * Maps one row of the playlist category stream summary table through PetaPoco: local and total
 * list stream and listener counts for one account, market and date.
 */
using System;
using PetaPoco;

namespace Sony.Norraro.SpotifyAnalytics.Data
{
    [TableName("tblSpotifyAnalyticsAccountPlaylistCategoryStreamSummary")]
    [Serializable]
    public class MarketPlaylistCategoryStreamSummary
    {
        public int AccountId { get; set; }
        public string Market { get; set; }
        public DateTime Date { get; set; }
        public int LocalListStreams { get; set; }
        public int TotalListStreams { get; set; }
        public int LocalListListeners { get; set; }
        public int TotalListListeners { get; set; }
    }
}
