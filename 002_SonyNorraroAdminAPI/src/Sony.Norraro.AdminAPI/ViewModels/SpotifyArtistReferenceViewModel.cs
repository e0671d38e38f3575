/*
 * Holds an artist's name and URI as plain strings.
 */
using System;

namespace Sony.Norraro.AdminAPI.ViewModels
{
    public class SpotifyArtistReferenceViewModel
    {
        public string Name { get; set; }
        public string Uri { get; set; }
    }
}
