/*
 * Serializable track record that combines title and artist with Spotify links, territories, audio
 * features, identifiers and fetch details. Only SpotifyLinks, Territories and SongType start as
 * empty lists; ArtistMoods, MBIDs and DeezerIds stay null until set. DeezerIds is marked
 * JsonIgnore, so Json.NET serialization carries the Deezer identity only through the single
 * nullable DeezerId.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Sony.Norraro.Contracts.Entities
{
    [Serializable]
    public class ExtendedTrack
    {
        public const string Version = "6";

        public ExtendedTrack()
        {
            SpotifyLinks = new List<SpotifyLink>();
            Territories = new List<string>();
            SongType = new List<string>();
        }

        public string ArtistName { get; set; }

        public string Title { get; set; }

        public SpotifyLink SpotifyLink { get; set; }

        public List<SpotifyLink> SpotifyLinks { get; set; }

        public List<string> Territories { get; set; }

        public List<string> ArtistMoods { get; set; }

        public bool IsSonyTrack { get; set; }

        public string ISRC { get; set; }

        /// <summary>
        /// The audio and artist scores are nullable; null means no value was supplied, which is
        /// distinct from zero.
        /// </summary>
        public double? Danceability { get; set; }

        public double? Energy { get; set; }

        public double? Loudness { get; set; }

        public int? Mode { get; set; }

        public double? Tempo { get; set; }

        public double? Hotness { get; set; }

        public double? ArtistFamiliarity { get; set; }

        public double? ArtistHotnesss { get; set; }
        public List<string> SongType { get; set; }

        public int Duration { get; set; } // Duration in milliseconds

        public DateTime? FetchDate { get; set; }

        public int? FetchCodeVersion { get; set; }

        public int Order { get; set; }

        public List<string> MBIDs { get; set; }

        /// <summary>
        /// Legacy, singular DeezerId
        /// </summary>
        public long? DeezerId { get; set; }

        /// <summary>
        /// Standardized, many-to-one DeezerId's
        /// </summary>
        [JsonIgnore]
        public List<long> DeezerIds { get; set; }
    }
}
