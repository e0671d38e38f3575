/*
 * Song, artist and artist-reference shapes used when saving catalog data per storefront.
 * AppleMusicSong is built by the update helper from API responses and carries both the first
 * artist and all artist ids; AppleMusicFullSong carries artist references with names instead, and
 * is marked Serializable with its reference type.
 */
using System;
using System.Collections.Generic;

namespace Sony.Norraro.AppleMusic.Data
{
    public class AppleMusicSong
    {
        public long Id { get; set; }
        public string Storefront { get; set; }
        public string Name { get; set; }
        public string ArtistName { get; set; }
        public string ArtworkUrl { get; set; }
        public string ComposerName { get; set; }
        public string Isrc { get; set; }
        public int TrackNumber { get; set; }
        public int DiscNumber { get; set; }
        /// <summary>
        /// The first id in ArtistIds, or 0 when the API returned no artist relationship.
        /// </summary>
        public long ArtistId { get; set; }
        /// <summary>
        /// Null rather than empty when no artists came back; the artist save step skips such songs.
        /// </summary>
        public List<long> ArtistIds { get; set; }
        /// <summary>
        /// 0 when the song has no album relationship.
        /// </summary>
        public long AlbumId { get; set; }
        /// <summary>
        /// Milliseconds, copied from durationInMillis.
        /// </summary>
        public int Duration { get; set; }

        /// <summary>
        /// Null when the API date string does not parse.
        /// </summary>
        public DateTime? ReleaseDate { get; set; }
    }

    [Serializable]
    public class AppleMusicFullSong
    {
        public long Id { get; set; }
        public string Storefront { get; set; }
        public string Name { get; set; }
        public string ArtistName { get; set; }
        public string ArtworkUrl { get; set; }
        public string ComposerName { get; set; }
        public string Isrc { get; set; }
        public int TrackNumber { get; set; }
        public int DiscNumber { get; set; }
        public long ArtistId { get; set; }
        public List<AppleMusicArtistReference> Artists { get; set; }
        public long AlbumId { get; set; }
        public int Duration { get; set; }
    }

    [Serializable]
    public class AppleMusicArtistReference
    {
        public long ArtistId { get; set; }
        public string Name { get; set; }
    }

    public class AppleMusicArtist
    {
        public long Id { get; set; }
        public string Storefront { get; set; }
        public string Name { get; set; }
    }
}
