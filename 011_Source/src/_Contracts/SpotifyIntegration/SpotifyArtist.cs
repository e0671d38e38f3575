/*
 * Serializable artist summary holding only a name and a URI.
 */
using System;

namespace Sony.Norraro.Contracts.SpotifyIntegration
{
    [Serializable]
    public class SpotifyArtist
    {
        public string Name { get; set; }

        public string Uri { get; set; }
    }
}
