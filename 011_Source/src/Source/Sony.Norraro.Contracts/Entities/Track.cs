/*
 * Serializable track description with an ID, name, artist, duration, territories, Spotify link,
 * ISRC and MBID, plus an IsSonyTrack flag.
 */
using System;
using System.Collections.Generic;

namespace Sony.Norraro.Contracts.Entities
{
    [Serializable]
    public class Track
    {
        public const string Version = "1";

        public long ID { get; set; }

        public string Name { get; set; }

        public Track() { }

        /// <summary>
        /// Sets only the artist and the name; every other property keeps its default.
        /// </summary>
        public Track(string artistName, string name)
        {
            ArtistName = artistName;
            Name = name;
        }
        
        public string ArtistName { get; set; }

        public bool IsSonyTrack { get; set; }

        public int Duration { get; set; }

        public IEnumerable<string> Territories { get; set; }

        public SpotifyLink SpotifyLink { get; set; }

        public string ISRC { get; set; }
        
        public string MBID { get; set; }
    }
}
