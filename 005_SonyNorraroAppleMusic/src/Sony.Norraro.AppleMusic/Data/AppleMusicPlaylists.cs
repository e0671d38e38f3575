/*
 * Playlist shapes that extend AppleMusicPlaylist with per-storefront details: for current
 * playlists a track's position, the playlist size and recent position changes; for past playlists
 * how long and between which dates the track was listed.
 */
using System;
using System.Collections.Generic;

namespace Sony.Norraro.AppleMusic.Data
{
    public class AppleMusicPlaylistWithTrack : AppleMusicPlaylist
    {
        public List<AppleMusicTracklistWithTrackInfo> Countries { get; set; }
    }

    public class AppleMusicTracklistWithTrackInfo
    {
        public int TrackPosition { get; set; }
        public int PlaylistTrackCount { get; set; }
        public DateTime? Added { get; set; }
        public string Storefront { get; set; }

        /// <summary>
        /// Null when no earlier position is known; PreviousPosition is null in the same way.
        /// </summary>
        public DateTime? LatestPositionChange { get; set; }

        public int? PreviousPosition { get; set; }

        public DateTime? TrackLatestAdded { get; set; }
    }

    [Serializable]
    public class AppleMusicPreviousPlaylist : AppleMusicPlaylist
    {
        public List<AppleMusicPreviousTracklistOccurance> Countries { get; set; }
    }

    public class AppleMusicPreviousTracklistOccurance
    {
        public string Storefront { get; set; }
        /// <summary>
        /// Counts days within the EarliestDate to LatestDate span of this storefront.
        /// </summary>
        public int DaysInPlaylist { get; set; }
        public DateTime LatestDate { get; set; }
        public DateTime EarliestDate { get; set; }
    }
}
