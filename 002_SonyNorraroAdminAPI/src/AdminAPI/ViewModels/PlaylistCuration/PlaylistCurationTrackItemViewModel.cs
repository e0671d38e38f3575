/*
 * Spotify track details for curation: artists, album, rights, regions, preview and an IsSony flag.
 */
namespace Sony.Norraro.AdminAPI.ViewModels.PlaylistCuration
{
    using System.Collections.Generic;

    using Sony.Norraro.SpotifyWebAPI.Model;

    public class PlaylistCurationTrackItemViewModel
    {
        public List<string> Artists { get; set; }
        public string Name { get; set; }
        public string AlbumImageUrl { get; set; }
        public int Popularity { get; set; }
        public string SpotifyUri { get; set; }
        public string Isrc { get; set; }
        public bool IsSony { get; set; }
        public List<string> Regions { get; set; }
        public string PreviewUrl { get; set; }
        public int Duration { get; set; }
        public bool Explicit { get; set; }
        public List<Copyright> Copyright { get; set; }
        public string AlbumName { get; set; }
        public string AlbumUri { get; set; }
        public string AlbumUpc { get; set; }
    }
}
