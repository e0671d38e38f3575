/*
 * Playlist view model with stream totals plus a tracklist of song rows for one country code and
 * the time tracks were last added.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Sony.Norraro.Utility.Serialization;

namespace Sony.Norraro.AdminAPI.ViewModels.AppleMusic
{
    [Serializable]
    public class AppleMusicPlaylistWithTracklistViewModel : AppleMusicPlaylistWithStreamsViewModel
    {
        /// <summary>
        /// Tracklist starts as an empty list so songs can be added at once; a setter can still
        /// replace it with null.
        /// </summary>
        public AppleMusicPlaylistWithTracklistViewModel()
        {
            Tracklist = new List<AppleMusicPlaylistSongViewModel>();
        }
        public List<AppleMusicPlaylistSongViewModel> Tracklist { get; set; }
        public DateTime? TracksLastAdded { get; set; }
        public string TracklistCountryCode { get; set; }
    }
    
    public class AppleMusicPlaylistSongViewModel
    {
        public long Id { get; set; }
        public string Storefront { get; set; }
        public string Name { get; set; }
        public string ArtistName { get; set; }
        public string ArtworkUrl { get; set; }
        public string ComposerName { get; set; }
        public int TrackNumber { get; set; }

        public int DiscNumber { get; set; }

        public long ArtistId { get; set; }

        /// <summary>
        /// ArtistIds sits beside the single ArtistId and is not created here, so it is null until
        /// set.
        /// </summary>
        public List<long> ArtistIds { get; set; }

        public long AlbumId { get; set; }

        public int Duration { get; set; }
        public int Position { get; set; }
        public int? PositionChange { get; set; }
        public DateTime? PositionChangeDate { get; set; }
        public string ISRC { get; set; }
        public DateTime? AddedDate { get; set; }
        /// <summary>
        /// Both release dates go through DateNoTimeConverter for JSON; the other DateTime? fields
        /// here use the serializer's default handling.
        /// </summary>
        [JsonConverter(typeof(DateNoTimeConverter))]
        public DateTime? AlbumReleaseDate { get; set; }
        [JsonConverter(typeof(DateNoTimeConverter))]
        public DateTime? TrackReleaseDate { get; set; }
        public DateTime? EarliestAdded { get; set; }
        public int? EarliestPosition { get; set; }
    }
}
