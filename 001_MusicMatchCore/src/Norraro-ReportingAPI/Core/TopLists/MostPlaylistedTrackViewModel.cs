/*
 * Holds one track of a most-playlisted list; TopListManager.GetToplistAsync fills the ISRC,
 * counts, names, track URI and artists, but not the preview, album or IsSony fields.
 */
using System.Collections.Generic;

namespace Sony.Norraro.Core.TopLists
{
    public class MostPlaylistedTrackViewModel
    {
        public MostPlaylistedTrackViewModel()
        {
            // Starting with an empty list lets callers add artists without a null check.
            Artists = new List<SpotifyArtistReferenceViewModel>();
        }
        
        public string ISRC { get; set; }
        public int CountInFilter { get; set; }
        public int TotalPlaylists { get; set; }
        public string TrackName { get; set; }
        public string ArtistName { get; set; }
        public List<SpotifyArtistReferenceViewModel> Artists { get; set; }
        public string TrackUri { get; set; }
        public string PreviewUrl { get; set; }
        public string AlbumUri { get; set; }
        public string AlbumImageUrl { get; set; }
        public bool? IsSony { get; set; }
    }
}
