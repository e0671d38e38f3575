/*
 * Flattens a Deezer or Spotify release into one search-index record, with one constructor for each
 * source. The Deezer constructor fills only the identity, name, image and link fields. It picks
 * album or track values by release type. The Spotify constructor also copies links, artist, album
 * and track names, and the nullable audio measures. Any field a constructor does not set stays
 * null or at its default.
 */
using Sony.Norraro.Contracts.Definitions;
using Sony.Norraro.Contracts.Entities;
using System.Collections.Generic;

namespace Sony.Norraro.Search.SearchItems
{
    public class ReleaseSearchIndexItem
    {
        /// <summary>
        /// Leaves every property at its default.
        /// </summary>
        public ReleaseSearchIndexItem()
        {
        }

        public ReleaseSearchIndexItem(DeezerRelease release)
        {
            // Albums take the album name and ID, and every other release type takes the track name
            // and ID.
            if (release.ReleaseType == ReleaseType.Album)
            {
                Name = release.AlbumName;
                DeezerId = release.AlbumID;
            }
            else
            {
                Name = release.TrackName;
                DeezerId = release.TrackId;
            }
            ApplicationId = release.ApplicationID;
            ImageUrl = release.ImageFilename;
            // TypeName is this class's own name, "ReleaseSearchIndexItem", in the same way as the
            // playlist and tag records set theirs.
            TypeName = typeof(ReleaseSearchIndexItem).Name;
            ServiceType = ServiceType.Deezer;
            // TrackLink holds the Deezer track ID even when the release is an album.
            TrackLink = release.TrackId;
            Id = release.ID;
        }

        public ReleaseSearchIndexItem(Release release)
        {
            Id = release.ID;
            Name = release.AlbumName;
            SpotifyUri = release.SpotifyLinkUri;
            ApplicationId = release.ApplicationID;
            ImageUrl = release.ImageFilename;
            TypeName = typeof(ReleaseSearchIndexItem).Name;
            ServiceType = ServiceType.Spotify;
            Artists = new List<string> { release.ArtistName };
            // TrackLink and AlbumLink are dereferenced without a check, so both must be non-null
            // on a Spotify release.
            TrackLink = release.TrackLink.Uri;
            AlbumLink = release.AlbumLink.Uri;
            ArtistLink = release.ArtistUri;
            TrackName = release.TrackName;
            ArtistName = release.ArtistName;
            AlbumName = release.AlbumName;
            ReleaseType = release.ReleaseType;
            Energy = release.Energy;
            Hotness = release.Hotness;
            Danceability = release.Danceability;
            Tempo = release.Tempo;
        }

        public int Id { get; set; }
        public string Name { get; set; }
        public string SpotifyUri { get; set; }
        public string DeezerId { get; set; }
        public string TypeName { get; set; }
        public int ApplicationId { get; set; }
        public string ImageUrl { get; set; }

        /// <summary>
        /// Neither constructor sets Tags or Tracks, so they stay null unless assigned elsewhere.
        /// </summary>
        public List<string> Tags { get; set; }
        public List<string> Artists { get; set; }
        public List<string> Tracks { get; set; }
        public string TrackLink { get; set; }
        public string ArtistLink { get; set; }
        public string AlbumLink { get; set; }
        public string TrackName { get; set; }
        public string ArtistName { get; set; }
        public string AlbumName { get; set; }
        public ReleaseType ReleaseType { get; set; }
        public double? Energy { get; set; }
        public double? Hotness { get; set; }
        public double? Danceability { get; set; }
        public double? Tempo { get; set; }
        public ServiceType ServiceType { get; set; }
    }
}
