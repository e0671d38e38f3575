/*
 * Serializable record of a Spotify playlist's display and size data; Subscribers and
 * TracksLastAdded are nullable, so they may be absent.
 */
using System;

namespace Sony.Norraro.AdminAPI.ViewModels
{
    [Serializable]
    public class SpotifyPlaylistViewModel
    {
        public string Name { get; set; }

        public string ImageFileName { get; set; }

        public string CountryCode { get; set; }

        public int TrackCount { get; set; }

        public long? Subscribers { get; set; }

        public string SpotifyLink { get; set; }

        public DateTime? TracksLastAdded { get; set; }

        public bool Public { get; set; }
    }
}
