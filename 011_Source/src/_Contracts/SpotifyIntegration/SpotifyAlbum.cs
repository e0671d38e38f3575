/*
 * Serializable album summary: name, link string and a single artist.
 */
using System;

namespace Sony.Norraro.Contracts.SpotifyIntegration
{
    [Serializable]
    public class SpotifyAlbum
    {
        public string Name { get; set; }
    
        public string LinkString { get; set; }

        public SpotifyArtist Artist { get; set; }
    }
}
