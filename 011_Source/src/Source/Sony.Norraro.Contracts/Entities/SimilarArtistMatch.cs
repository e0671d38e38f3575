/*
 * Pairs an Artist with a numeric match score; the only constructor requires both values.
 */
using System;

namespace Sony.Norraro.Contracts.Entities
{
    [Serializable]
    public class SimilarArtistMatch
    {
        public const string Version = "1";

        public SimilarArtistMatch(Artist artist, double match)
        {
            Artist = artist;
            Match = match;
        }

        public Artist Artist { get; set; }
        public double Match { get; set; }
    }
}
