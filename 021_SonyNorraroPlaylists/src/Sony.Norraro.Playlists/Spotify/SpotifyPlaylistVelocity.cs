/*
 * Data shapes that carry playlist stream, listener and follower figures over fixed windows of 56,
 * 28, 14 and 7 days plus a latest value. SpotifyPlaylistWithStreams flattens these onto the
 * playlist entity itself. The remaining classes keep each concern in its own object (streams,
 * market streams, followers, buzz user, tracklist position) and combine them in wrapper types. The
 * with-track and without-track wrappers differ only in the tracklist item. No type here computes
 * anything; every value is filled in by the code that builds these objects.
 */
using Sony.Norraro.Contracts.Entities;
using System;

namespace Sony.Norraro.Playlists.Spotify
{
  /// <summary>
  /// Extends the stored playlist with flat window figures so one object carries both identity and
  /// activity. Follower and per-user values are nullable, which lets a missing snapshot or a
  /// zero-user window stay distinct from zero, while stream, user and stream-day counts default to
  /// 0.
  /// </summary>
  public class SpotifyPlaylistWithStreams : SpotifyPlaylist
  {
    public int Streams56Days { get; set; }
    public int Streams28Days { get; set; }
    public int Streams14Days { get; set; }
    public int Streams7Days { get; set; }
    public int StreamsLatest { get; set; }
    public int Users56Days { get; set; }
    public int Users28Days { get; set; }
    public int Users14Days { get; set; }
    public int Users7Days { get; set; }
    public int UsersLatest { get; set; }
    public int? Followers1dayAgo { get; set; }
    public int? Followers7daysAgo { get; set; }
    public int? Followers14daysAgo { get; set; }
    public int? Followers28daysAgo { get; set; }
    public int? Followers56daysAgo { get; set; }
    public double? StreamsPerUser56Days { get; set; }
    public double? StreamsPerUser28Days { get; set; }
    public double? StreamsPerUser14Days { get; set; }
    public double? StreamsPerUser7Days { get; set; }
    public double? StreamsPerUserLatest { get; set; }
    /// <summary>
    /// The stream-day counts here are named StreamDaysInPeriodNDays, while PlaylistStreamSummary
    /// uses StreamsDaysNdays for matching windows, so copying between the two needs explicit
    /// mapping.
    /// </summary>
    public int StreamDaysInPeriod7Days { get; set; }
    public int StreamDaysInPeriod56Days { get; set; }
    public int StreamDaysInPeriod28Days { get; set; }
    public int StreamDaysInPeriod14Days { get; set; }
  }

  /// <summary>
  /// Wraps a playlist with its stream and follower summaries in one object, keeping the base
  /// playlist entity unchanged.
  /// </summary>
  public class SpotifyPlaylistInMarket
  {
    public SpotifyPlaylist Playlist { get; set; }
    public PlaylistStreamSummary StreamSummary { get; set; }
    public PlaylistFollowerSummary FollowerSummary { get; set; }
  }

  /// <summary>
  /// Combines a stream-enriched playlist with separate stream, market, buzz and follower parts;
  /// unlike SpotifyPlaylistWithTrackData it has no tracklist item.
  /// </summary>
  public class SpotifyPlaylistWithoutTrackData
  {
    public SpotifyPlaylistWithStreams Playlist { get; set; }
    public PlaylistStreamSummary PlaylistStreamSummary { get; set; }
    public SpotifyPlaylistMarketStreamsItem MarketPlaylistStreams { get; set; }
    public SpotifyPlaylistBuzzItem BuzzUser { get; set; }
    public PlaylistFollowerSummary PlaylistFollowerSummary { get; set; }
  }

  /// <summary>
  /// Position and added dates of one track inside a playlist; both dates are nullable, so an
  /// unknown date stays null.
  /// </summary>
  public class PlaylistTrackListItemSummary
  {
    public int Position { get; set; }
    public DateTime? Added { get; set; }
    public DateTime? EarliestAdded { get; set; }
  }

  public class PlaylistStreamSummary
  {
    public int Streams56Days { get; set; }
    public int Streams28Days { get; set; }
    public int Streams14Days { get; set; }
    public int Streams7Days { get; set; }
    public int StreamsLatest { get; set; }
    public int Users56Days { get; set; }
    public int Users28Days { get; set; }
    public int Users14Days { get; set; }
    public int Users7Days { get; set; }
    public int UsersLatest { get; set; }
    public double? StreamsPerUser56Days { get; set; }
    public double? StreamsPerUser28Days { get; set; }
    public double? StreamsPerUser14Days { get; set; }
    public double? StreamsPerUser7Days { get; set; }
    public double? StreamsPerUserLatest { get; set; }
    /// <summary>
    /// Stream-day counts start at 0 explicitly, so an unfilled summary reports zero days rather
    /// than anything else.
    /// </summary>
    public int StreamsDays56days { get; set; } = 0;
    public int StreamsDays28days { get; set; } = 0;
    public int StreamsDays14days { get; set; } = 0;
    public int StreamsDays7days { get; set; } = 0;
    /// <summary>
    /// Averages are non-nullable doubles, so an unfilled average reads as 0.0.
    /// </summary>
    public double AverageStreams56Days { get; set; }
    public double AverageStreams28Days { get; set; }
    public double AverageStreams14Days { get; set; }
    public double AverageStreams7Days { get; set; }
    public double AverageListeners56Days { get; set; }
    public double AverageListeners28Days { get; set; }
    public double AverageListeners14Days { get; set; }
    public double AverageListeners7Days { get; set; }
  }

  public class PlaylistFollowerSummary
  {
    /// <summary>
    /// Follower totals as seen 1, 7, 14, 28 and 56 days back; null marks a snapshot that is absent.
    /// </summary>
    public int? Followers1dayAgo { get; set; }
    public int? Followers7daysAgo { get; set; }
    public int? Followers14daysAgo { get; set; }
    public int? Followers28daysAgo { get; set; }
    public int? Followers56daysAgo { get; set; }
  }

  /// <summary>
  /// Market-level counterparts of the stream and user windows, all nullable so that a market with
  /// no data stays null instead of reading 0.
  /// </summary>
  public class SpotifyPlaylistMarketStreamsItem
  {
    public int? MarketStreams56Days { get; set; }
    public int? MarketStreams28Days { get; set; }
    public int? MarketStreams14Days { get; set; }
    public int? MarketStreams7Days { get; set; }
    public int? MarketStreamsLatest { get; set; }
    public int? MarketUsers56Days { get; set; }
    public int? MarketUsers28Days { get; set; }
    public int? MarketUsers14Days { get; set; }
    public int? MarketUsers7Days { get; set; }
    public int? MarketUsersLatest { get; set; }
  }

  /// <summary>
  /// Descriptive fields for a buzz user tied to the playlist; the category ID is nullable.
  /// </summary>
  public class SpotifyPlaylistBuzzItem
  {
    public string BuzzUsername { get; set; }
    public string BuzzDisplayName { get; set; }
    public int? BuzzCategoryId { get; set; }
    public string BuzzCategoryName { get; set; }
    public string BuzzCountryCode { get; set; }
  }

  /// <summary>
  /// Same combination as SpotifyPlaylistWithoutTrackData plus the tracklist item, giving a given
  /// track's position and added dates.
  /// </summary>
  public class SpotifyPlaylistWithTrackData
  {
    public SpotifyPlaylistWithStreams Playlist { get; set; }
    public PlaylistTrackListItemSummary TracklistItem { get; set; }
    public PlaylistStreamSummary PlaylistStreamSummary { get; set; }
    public SpotifyPlaylistMarketStreamsItem MarketPlaylistStreams { get; set; }
    public SpotifyPlaylistBuzzItem BuzzUser { get; set; }
    public PlaylistFollowerSummary PlaylistFollowerSummary { get; set; }
  }
}
