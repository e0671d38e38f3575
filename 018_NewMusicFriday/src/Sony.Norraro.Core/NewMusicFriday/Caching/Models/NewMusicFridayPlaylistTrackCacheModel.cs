/*
 * Serializable cache entry for one track of one playlist on one Friday, built by the factory's
 * track query and stored in the distributed cache; Artists holds one reference per joined artist
 * row.
 */
using System;
using System.Collections.Generic;

namespace Sony.Norraro.NewMusicFriday.Caching.Models
{
    [Serializable]
    public class NewMusicFridayPlaylistTrackCacheModel
    {
        public string PlaylistId { get; set; }
        public string TrackId { get; set; }
        public string Isrc { get; set; }
        public int PlaylistIndex { get; set; }
        public DateTime Date { get; set; }
        public string TrackName { get; set; }
        public string AlbumUpc { get; set; }
        public string AlbumImageUrl { get; set; }
        public DateTime? Added { get; set; }
        public IList<SpotifyArtistReference> Artists { get; set; }
    }
}
