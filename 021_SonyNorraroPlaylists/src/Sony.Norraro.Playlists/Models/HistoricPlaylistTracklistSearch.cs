/*
 * Search criteria for historic playlist tracklists: single and list forms of playlist and track
 * ids, region, status, date text, evaluation and comparison dates, and paging.
 */
using System;
using System.Collections.Generic;

namespace Sony.Norraro.Playlists.Spotify.Model
{
    public class HistoricPlaylistTracklistSearch
    {
        public string Date { get; set; }
        public string PlaylistId { get; set; }
        public List<string> PlaylistIds { get; set; }
        public string TrackList { get; set; }
        public string TrackId { get; set; }
        public List<string> TrackIds { get; set; }
        public string Region { get; set; }
        public string Status { get; set; }
        public DateTime? EvalDate { get; set; }
        public DateTime? CompareDate { get; set; }
        /// <summary>
        /// Page and PageSize are nullable, so either may be left unset.
        /// </summary>
        public int? Page { get; set; }
        public int? PageSize { get; set; }
    }
}
