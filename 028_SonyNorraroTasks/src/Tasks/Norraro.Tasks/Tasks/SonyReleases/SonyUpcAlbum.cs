/*
 * Holds one album update parsed for a UPC, with its label, music service, region list and revoked
 * flag.
 */
using System.Collections.Generic;
using Sony.Norraro.Contracts.Definitions;

namespace Sony.Norraro.Tasks.Tasks.SonyReleases
{
    public class SonyUpcAlbum
    {
        public string UPC { get; set; }
        public string Label { get; set; }
        public MusicService MusicService { get; set; }
        public List<SonyUpcRegion> Regions { get; set; }
        public bool Revoked { get; set; }
    }
}
