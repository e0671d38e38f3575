/*
 * One ranked ISRC within a top list; CombinationId holds the Id of the
 * PlaylistTrackFilterCombination it belongs to.
 */
using System;
using PetaPoco;

namespace Sony.Norraro.Core.TopLists
{
    [Serializable]
    [TableName("tblSpotifyPlaylistTrackTopList")]
    public class PlaylistTrackTopListEntry
    {
        public int CombinationId { get; set; }
        public string Isrc { get; set; }
        public int CountInFilter { get; set; }
    }
}
