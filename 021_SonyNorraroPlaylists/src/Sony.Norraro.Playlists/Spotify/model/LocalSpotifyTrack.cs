/*
 * Serializable track model with its artists and album. Audio features are nullable here but are
 * set to 0 by the SQL loader when absent.
 */
using System;
using System.Collections.Generic;

namespace Sony.Norraro.Playlists.Spotify.Model
{
  [Serializable]
  public class LocalSpotifyTrack
  {
    /// <summary>
    /// Artists starts as an empty list so the loader can add artist rows without a null check.
    /// </summary>
    public LocalSpotifyTrack()
    {
      Artists = new List<LocalSpotifyTrackArtist>();
    }

    public string TrackId { get; set; }
    public string TrackName { get; set; }
    public List<LocalSpotifyTrackArtist> Artists { get; set; }
    public string ISRC { get; set; }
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
    /// <summary>
    /// Position of the track on its album, read from the track-album link table.
    /// </summary>
    public int AlbumPosition { get; set; }
    public LocalSpotifyAlbum Album { get; set; }
  }

  [Serializable]
  public class LocalSpotifyTrackArtist
  {
    public string Name { get; set; }
    public string Uri { get; set; }
  }
}
