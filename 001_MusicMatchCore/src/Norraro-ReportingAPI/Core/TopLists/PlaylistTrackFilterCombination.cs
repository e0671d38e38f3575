/*
 * Maps one filter combination row with an auto-increment Id; TopListManager matches all four
 * filter fields to find it and keys top-list entries by that Id.
 */
using System;
using PetaPoco;

namespace Sony.Norraro.Core.TopLists
{
    [Serializable]
    [TableName("tblSpotifyPlaylistTrackTopListCombination")]
    [PrimaryKey("Id", autoIncrement = true)]
    public class PlaylistTrackFilterCombination
    {
        public int Id { get; set; }
        public TopListType TimeSpanType { get; set; }
        public int? BuzzCategoryId { get; set; }
        public string CountryCode { get; set; }
        public TrackReleaseType TrackReleaseType { get; set; }
    }
}
