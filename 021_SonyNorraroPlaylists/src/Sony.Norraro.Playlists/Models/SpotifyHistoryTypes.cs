/*
 * Data shapes for historic Spotify playlist data. They cover per-track playlist and follower
 * figures at a start and end point, a track's earlier stay in a playlist, a track's dated
 * position, the per-playlist history save mode mapped to a table, a working row for current
 * tracklists, and per-date playlist totals.
 */
using System;
using PetaPoco;
using Sony.Norraro.Playlists.Spotify.Model;

namespace Sony.Norraro.Playlists.Spotify.Model.History
{
    public class HistoricTrackChange
    {
        public string ISRC { get; set; }
        public string TrackId { get; set; }
        public int? BuzzCategoryId { get; set; }
        /// <summary>
        /// Start and End fields come in pairs for the same measure over one period.
        /// </summary>
        public int PlaylistCountStart { get; set; }
        public int PlaylistCountEnd { get; set; }
        public int FollowersStart { get; set; }
        public int FollowersEnd { get; set; }
        public int Added { get; set; }
        public int Removed { get; set; }
    }

    public class HistoricTracklistPreviousTrack
    {
        /// <summary>
        /// Reuses the full TracklistItem for the track, with the span of dates and the best
        /// position it reached added around it.
        /// </summary>
        public TracklistItem Track { get; set; }
        public DateTime EarliestDate { get; set; }
        public DateTime LatestDate { get; set; }
        public int DaysInPlaylist { get; set; }
        public int PeakPosition { get; set; }
    }

    public class HistoricTrackPosition
    {
        public DateTime Date { get; set; }
        public int Position { get; set; }
        /// <summary>
        /// TotalTracks beside Position gives the length of the tracklist on that Date.
        /// </summary>
        public int TotalTracks { get; set; }
    }
    
    /// <summary>
    /// PetaPoco maps this class to the named table, matching properties to columns by name.
    /// </summary>
    [TableName("tblSpotifyPlaylistTracklistHistoryMode")]
    public class SpotifyPlaylistTracklistHistoryMode
    {
        public string PlaylistId { get; set; }
        /// <summary>
        /// Stored as TracklistHistorySaveMode, whose alias names share numbers with its three base
        /// modes.
        /// </summary>
        public TracklistHistorySaveMode SaveMode { get; set; }
    }

    public class TempPlaylistCurrentTrackList
    {
        public string ISRC { get; set; }
        public string PlaylistId { get; set; }
        /// <summary>
        /// BuzzCategoryId is non-nullable here, unlike the nullable one in HistoricTrackChange.
        /// </summary>
        public int BuzzCategoryId { get; set; }
        public int Followers { get; set; }
        public bool HasHistoricPlaylistForStartdate { get; set; }
    }

    public class TrackPlaylistDateSummary
    {
        public DateTime Date { get; set; }
        public int PlaylistCount { get; set; }
        public int PlaylistFollowers { get; set; }
    }
}
