/*
 * PetaPoco maps each instance to one row of tblAdminSearchHistory, recording who searched, when,
 * the term used, and the URI and kind of the chosen result.
 */
using PetaPoco;
using System;

namespace Sony.Norraro.AdminSearch.Models
{
    [TableName("tblAdminSearchHistory")]
    public class SearchHistoryItem
    {
        public string UserId { get; set; }
        public DateTime Timestamp { get; set; }
        public string SearchResultUri { get; set; }
        public string SearchTerm { get; set; }
        public SearchHistoryItemType SearchResultType { get; set; }
    }

    /// <summary>
    /// The explicit numbers keep each kind's value fixed even if the members are reordered.
    /// </summary>
    public enum SearchHistoryItemType
    {
        User = 0,
        Album = 1,
        Track = 2,
        Playlist = 3,
        Artist = 4,
        None = 5
    }
}
