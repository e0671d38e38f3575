/*
 * Defines the JSON shapes that the track playlist-adds endpoint returns, plus date-keyed graph
 * entries and series. TrackPlaylistAddViewModel pairs playlist and subscriber totals with a
 * LocalSpotifyTrackViewModel. That track model extends the stored track entity with Spotify URIs
 * and an absolute album image URL, which are computed from the entity's IDs and filename each time
 * they are read.
 */
using System.Collections.Generic;
using System;
using Newtonsoft.Json;
using Sony.Norraro.AdminAPI.Utility;
using Sony.Norraro.Contracts.Entities;
using Sony.Norraro.Playlists.Spotify.Model;
using Sony.Norraro.Utility;

namespace Sony.Norraro.AdminAPI.Modules.TrackPlaylistAdds.ViewModels
{
    public class TrackPlaylistAddsGraphEntry
    {
        public DateTime Date { get; set; }

        public int PlaylistCount { get; set; }

        public int PlaylistSubscribers { get; set; }
    }

    public class TrackPlaylistAddsSeriesViewModel
    {
        public List<TrackPlaylistAddsGraphEntry> Entries { get; set; }
    }
    
    [Serializable]
    public class LocalSpotifyTrackViewModel : LocalSpotifyTrack
    {
        /// <summary>
        /// Newtonsoft omits this from the JSON while it is null, so clients see it only after a
        /// handler has set it.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public bool? IsSony { get; set; }

        /// <summary>
        /// Hides the inherited AlbumImageUrl and returns an absolute URL built from the album's
        /// small image filename. It is null when there is no album or no filename.
        /// </summary>
        public new string AlbumImageUrl => Album?.SmallImageFilename != null
                                                ? ImageUrlUtility.GetAbsoluteImageUrl(Album.SmallImageFilename)
                                                : null;

        /// <summary>
        /// Null when the track has no ID. Otherwise it is the Spotify URI built from that ID.
        /// </summary>
        public string TrackUri => TrackId != null ? SpotifyLink.FromTrackId(TrackId).Uri : null;

        public string AlbumUri => Album?.AlbumId != null ? SpotifyLink.FromAlbumId(Album?.AlbumId).Uri : null;

        public string PreviewUrl { get; set; }

        public string AlbumId => Album?.AlbumId;

        public string AlbumName => Album?.Name;
    }

    [Serializable]
    public class TrackPlaylistAddViewModel
    {
        public LocalSpotifyTrackViewModel SpotifyTrack { get; set; }

        public int Playlists { get; set; }

        public long? TotalPlaylistSubscribers { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public bool? IsSony { get; set; }
    }
}
