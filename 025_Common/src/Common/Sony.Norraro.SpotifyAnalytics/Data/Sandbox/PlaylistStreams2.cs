/*
 * Has the same properties as PlaylistCategoryStreams but is mapped to the table with the _temp
 * suffix, so PetaPoco calls made with this type read and write that table instead.
 */
using System;
using PetaPoco;

// ReSharper disable InconsistentNaming
namespace Sony.Norraro.SpotifyAnalytics.Data
{
    [TableName("tblSpotifyAnalyticsAccountPlaylistCategoryStreamSummary_temp")]
    [Serializable]
    public class PlaylistCategoryStreams2
    {
        public int AccountId { get; set; }

        public string Market { get; set; }
        public int BuzzCategoryId { get; set; }
        public DateTime Date { get; set; }
        public int TotalListStreams { get; set; }
        public int LocalListStreams { get; set; }
        public int TotalListListeners { get; set; }
        public int LocalListListeners { get; set; }
    }
}
