/*
 * Plain data holders for Spotify playlist contents: a track entry at a playlist position with
 * album, artist and optional audio-feature data, an artist reference, per-identifier playlist and
 * follower totals, and the kinds of playlist change.
 */
using System;
using System.Collections.Generic;

namespace Sony.Norraro.Playlists.Spotify.Model
{
    public class TracklistItem
    {
        /// <summary>
        /// Artists starts as an empty list so callers can add references without a null check.
        /// </summary>
        public TracklistItem()
        {
            Artists = new List<SpotifyArtistReferenceViewModel>();
        }

        public int Position { get; set; }

        public string TrackId { get; set; }

        public string TrackName { get; set; }

        /// <summary>
        /// ArtistName is a single string kept beside the Artists list; nothing here keeps the two
        /// in step.
        /// </summary>
        public string ArtistName { get; set; }
        public List<SpotifyArtistReferenceViewModel> Artists { get; set; }

        /// <summary>
        /// Both dates are nullable, so an unknown date stays null rather than taking a default
        /// value.
        /// </summary>
        public DateTime? Added { get; set; }

        public DateTime? EarliestAdded { get; set; }

        public string ISRC { get; set; }

        public string AlbumId { get; set; }
        public string AlbumName { get; set; }

        public string AlbumUpc { get; set; }

        public bool IsSony { get; set; }

        /// <summary>
        /// Popularity and the audio features are nullable, so "no value" stays distinct from zero.
        /// </summary>
        public int? Popularity { get; set; }

        public float? Danceability { get; set; }

        public float? Energy { get; set; }

        public int? AudioKey { get; set; }

        public float? Loudness { get; set; }

        public int? AudioMode { get; set; }

        public float? Speechiness { get; set; }

        public float? Acousticness { get; set; }

        public float? Instrumentalness { get; set; }

        public float? Liveness { get; set; }

        public float? Valence { get; set; }

        public float? Tempo { get; set; }
    }

    public class SpotifyArtistReferenceViewModel
    {
        public string Name { get; set; }
        public string Uri { get; set; }
    }

    public class TrackPlaylistSummary
    {
        public string Identifier {get;set;}
        public int? BuzzCategoryId { get; set; }
        public int PlaylistCount { get; set; }
        public int Followers { get; set; }
    }

    /// <summary>
    /// Each member has an explicit number, so values stay fixed even if members are reordered.
    /// </summary>
    public enum PlaylistChangeType
    {
        Name = 0,
        Description = 1,
        Public = 2,
        Removed = 3
    }
}
