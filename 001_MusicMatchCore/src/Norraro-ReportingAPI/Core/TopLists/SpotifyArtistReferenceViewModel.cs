/*
 * Name and Spotify URI of one artist credited on a track.
 */
using System;

namespace Sony.Norraro.Core.TopLists
{
    [Serializable]
    public class SpotifyArtistReferenceViewModel
    {
        public string Name { get; set; }
        public string Uri { get; set; }
    }
}
