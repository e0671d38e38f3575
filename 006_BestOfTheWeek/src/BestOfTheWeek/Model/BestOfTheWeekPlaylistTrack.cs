/*
 * Describes one track as cached for a playlist on a given date, carrying its playlist position,
 * display name, album image and artist references. Both classes are marked Serializable so they
 * can be serialized when stored in the cache.
 */
using System;
using System.Collections.Generic;

namespace Sony.Norraro.AppleMusic.BestOfTheWeek.Caching.Models
{
    [Serializable]
    public class BestOfTheWeekPlaylistTrackCacheModel
    {
        public string PlaylistId { get; set; }

        public string Storefront { get; set; }

        public string TrackId { get; set; }

        public string Isrc { get; set; }

        public int PlaylistIndex { get; set; }

        public DateTime Date { get; set; }

        public string TrackName { get; set; }

        public string AlbumImageUrl{ get; set; }

        public IList<BestOfTheWeekArtistReference> Artists { get; set; }
    }

    [Serializable]
    public class BestOfTheWeekArtistReference
    {
        public string Name { get; set; } 

        public string Id { get; set; }
    }
}
