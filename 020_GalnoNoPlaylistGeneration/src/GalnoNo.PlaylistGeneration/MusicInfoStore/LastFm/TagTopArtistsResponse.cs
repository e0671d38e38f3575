/*
 * Topartists wraps a list of ArtistSearchItem. It is shared by the chart, geo and tag top-artist
 * responses.
 */
using System.Collections.Generic;

namespace Sony.Norraro.PlaylistGeneration.MusicInfoStore.LastFm
{
    public class Topartists
    {
        public List<ArtistSearchItem> Artist { get; set; }
    }

    public class TagTopArtistsResponse
    {
        public Topartists TopArtists { get; set; }
    }
}
