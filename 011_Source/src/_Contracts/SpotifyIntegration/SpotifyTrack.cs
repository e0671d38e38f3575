/*
 * Serializable track summary with artists, album, link, ISRC, popularity and position, plus two
 * nullable added times. Version is static, so it is shared by the class and not serialized with
 * each track.
 */
using System;
using System.Collections.Generic;

namespace Sony.Norraro.Contracts.SpotifyIntegration
{
    [Serializable]
    public class SpotifyTrack
    {
        public string Name { get; set; }

        public IEnumerable<SpotifyArtist> Artists { get; set; }

        public SpotifyAlbum Album { get; set; }

        public static string Version = "2";

        public string LinkString { get; set; }

        public int Duration { get; set; } // Duration in milliseconds

        public DateTime? Added { get; set; }

        public DateTime? EarliestAddedDate { get; set; }

        public string ISRC { get; set; }

        public int Index { get; set; }

        public int Popularity { get; set; }
    }
}
