/*
 * Describes a New Music Friday track: its Spotify artists, playlist placements and an optional
 * SpotifyAnalyticsAccount as SonyRelease.
 */
using System;
using System.Collections.Generic;
using Sony.Norraro.Contracts.Definitions;
using Sony.Norraro.NewMusicFriday.Caching.Models;

namespace Sony.Norraro.AdminAPI.ViewModels.NewMusicFriday
{
    public class NewMusicFridayTrackViewModel
    {
        public string Isrc { get; set; }
        public string TrackId { get; set; }
        public IEnumerable<SpotifyArtistReference> Artists { get; set; }
        public string TrackName { get; set; }
        public int TopTenFeatureCount { get; set; }
        public string AlbumImageUrl { get; set; }
        public SpotifyAnalyticsAccount? SonyRelease { get; set; }
        public ICollection<NewMusicFridayTrackPlaylistReference> Playlists { get; set; }

        /// <summary>
        /// IsSony is marked Obsolete, so code that reads or sets it is flagged at build time;
        /// nothing here keeps it in step with SonyRelease.
        /// </summary>
        [Obsolete("Remove when frontend has changed to SonyRelease")]
        public bool? IsSony { get; set; }
    }
}
