/*
 * Serializable artist name and id pair attached to each cached playlist track.
 */
using System;

namespace Sony.Norraro.NewMusicFriday.Caching.Models
{
    [Serializable]
    public class SpotifyArtistReference
    {
        public string Name { get; set; }
        public string Id { get; set; }
    }
}
