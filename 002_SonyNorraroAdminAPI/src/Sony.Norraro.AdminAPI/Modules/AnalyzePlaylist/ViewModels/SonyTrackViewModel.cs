/*
 * Per-track view model for a playlist analysis. It carries display data, Spotify audio features,
 * the track's playlist position and its change, and which account released it.
 */
using System;
using System.Collections.Generic;

using Sony.Norraro.AdminAPI.ViewModels;
using Sony.Norraro.Contracts.Definitions;

namespace Sony.Norraro.AdminAPI.Modules.AnalyzePlaylist.ViewModels
{
    public class SonyTrackViewModel
    {
        public string TrackUri { get; set; }
        public string Name { get; set; }
        public string ArtistName { get; set; }
        public bool IsSony { get; set; }
        public string ISRC { get; set; }
        public string PreviewUrl { get; set; }
        public DateTime? AddedDate { get; set; }
        public int Popularity { get; set; }
        public string AlbumImageUrl { get; set; }
        public string AlbumReleaseDate { get; set; }
        /// <summary>
        /// The audio features are nullable, so each may be absent on its own; clients must handle
        /// missing values.
        /// </summary>
        public float? Danceability { get; set; }
        public float? Energy { get; set; }
        public int? AudioKey { get; set; }
        public float? Loudness { get; set; }
        public int? AudioMode { get; set; }
        public float? Speechiness { get; set; }
        public float? Acousticness { get; set; }
        public float? Instrumentalness { get; set; }
        public float? Liveness { get; set; }
        public float? Valence { get; set; }
        public float? Tempo { get; set; }
        /// <summary>
        /// EarliestAdded is separate from AddedDate and is nullable.
        /// </summary>
        public DateTime? EarliestAdded { get; set; }
        public List<SpotifyArtistReferenceViewModel> Artists { get; set; }
        public string AlbumUpc { get; set; }

        public int Position { get; set; }
        /// <summary>
        /// PositionChange and its date are nullable, so a track can have a Position with no
        /// recorded change.
        /// </summary>
        public int? PositionChange { get; set; }
        public DateTime? PositionChangeDate { get; set; }
        /// <summary>
        /// Nullable, so a track with no matching release account has no value here.
        /// </summary>
        public SpotifyAnalyticsAccount? SonyRelease { get; set; }
    }
}
