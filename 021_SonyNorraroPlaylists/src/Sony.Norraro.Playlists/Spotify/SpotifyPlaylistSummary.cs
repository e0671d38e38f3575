/*
 * Pairs a stored Spotify playlist with the earliest and latest dates of its tracks.
 */
using Sony.Norraro.Contracts.Entities;
using System;

namespace Sony.Norraro.Playlists.Spotify
{
  public class HistoricPlaylistsTrackSummary
  {
    public SpotifyPlaylist SpotifyPlaylist { get; set; }
    public DateTime EarliestTrackDate { get; set; }
    public DateTime LatestTrackDate { get; set; }
  }
}
