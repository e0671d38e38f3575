/*
 * Search criteria for track playlist summaries: track ids, a required date, optional owner and
 * category filters, and optional page and page size.
 */
using System;
using System.Collections.Generic;

namespace Sony.Norraro.Playlists.Spotify.Model
{
    public class TrackPlaylistSummarySearch
    {
        public List<string> TrackIds { get; set; }
        public DateTime Date { get; set; }
        public bool? ExcludePlaylistOwner { get; set; }
        public bool? IncludeAllPlaylists { get; set; }
        public int? PlaylistOwnerCategoryId { get; set; }
        public int? Page { get; set; }
        public int? PageSize { get; set; }
    }
}
