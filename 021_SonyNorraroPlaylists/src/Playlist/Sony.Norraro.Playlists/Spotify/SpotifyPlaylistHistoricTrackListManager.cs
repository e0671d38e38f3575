/*
 * Reads and writes daily snapshots of playlist track lists held in MySQL history tables, and turns
 * them into per-date counts, positions, summaries and paginated views. Most public methods open
 * their own read-only connection, run one query built from fixed SQL plus bound parameters or
 * escaped IN lists, map each row into a model object and return the list.
 * AddSpotifyTrackListHistory is the write path: it inserts one day's tracks and that day's date
 * row together in a single transaction. The search-based wrappers at the end turn page numbers
 * into offsets and resolve track ids to ISRCs through the injected playlist manager, then call the
 * query methods. Only the per-market track count result is cached, keyed by playlist and day
 * range.
 */
using Dapper;
using MoreLinq;
using MySql.Data.MySqlClient;
using PetaPoco.Business;
using Polly;
using Sony.Norraro.Contracts.Abstractions;
using Sony.Norraro.Contracts.Definitions;
using Sony.Norraro.Contracts.Entities;
using Sony.Norraro.Database;
using Sony.Norraro.DistributedCaching;
using Sony.Norraro.ErrorLogging;
using Sony.Norraro.Playlists.Models;
using Sony.Norraro.Playlists.Spotify.Model;
using Sony.Norraro.Playlists.Spotify.Model.History;
using Sony.Norraro.SpotifyWebAPI;
using Sony.Norraro.Utility;
using Sony.Norraro.Utility.Extensions;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Threading.Tasks;

namespace Sony.Norraro.Playlists.Spotify
{
	/// <summary>
	/// Holds only the four injected collaborators. Every database call opens its connection inside
	/// a using block in the method that needs it, so no connection outlives a call.
	/// </summary>
	public class SpotifyPlaylistHistoricTrackListManager
	{
		/// <summary>
		/// Used only by GetHistoricPlaylistTrackCount, which reads and stores its whole per-market
		/// result under a key built from the playlist id and the two days.
		/// </summary>
		private readonly DistributedCacheHandler _cacheHandler;
		/// <summary>
		/// Supplies the markets that GetHistoricPlaylistTrackCount loops over. Each returned market
		/// gets one entry in the result, even a market where no ISRC is matched, in which case
		/// every matched count is zero.
		/// </summary>
		private readonly ISpotifyRegionManager _spotifyRegionManager;
        /// <summary>
        /// Given a list of ISRCs, returns records that each carry an ISRC and a list of markets.
        /// GetHistoricPlaylistTrackCount inverts these records into market to ISRC lists.
        /// </summary>
        private readonly ISonyMusicManager _sonyMusicManager;
        /// <summary>
        /// Resolves track ids to ISRCs for the search wrappers and supplies the tracklist
        /// distribution figures. It is not used by the direct query methods.
        /// </summary>
        private readonly SpotifyPlaylistManager _spotifyPlaylistManager;

        /// <summary>
        /// Only stores the collaborators, with no null checks, so a missing dependency shows up
        /// only when a method that uses it runs.
        /// </summary>
        public SpotifyPlaylistHistoricTrackListManager(DistributedCacheHandler cacheHandler,
			ISpotifyRegionManager spotifyRegionManager,
            ISonyMusicManager sonyMusicManager,
            SpotifyPlaylistManager spotifyPlaylistManager)
		{
			_cacheHandler = cacheHandler;
			_spotifyRegionManager = spotifyRegionManager;
            _sonyMusicManager = sonyMusicManager;
            _spotifyPlaylistManager = spotifyPlaylistManager;
        }

		/// <summary>
		/// Returns the total track count and the count of Sony tracks for a given playlist per market between a date range
		/// </summary>
		/// <param name="playlistId"></param>
		/// <param name="startDate"></param>
		/// <param name="endDate"></param>
		/// <returns></returns>
		public async Task<List<SpotifyPlaylistMarketTrackCount>> GetHistoricPlaylistTrackCount(string playlistId, DateTime startDate, DateTime endDate)
		{
			// The key keeps only the day part of each date, so two calls whose times differ on the
			// same days share one cache entry.
			string cacheKey = GetHistoricPlaylistTrackCountCacheKey(playlistId, startDate, endDate);

			// The "as" cast turns both a missing entry and an entry of another type into null, and
			// either case falls through to a full recompute.
			var playlistTrackCount = _cacheHandler.Get(cacheKey) as List<SpotifyPlaylistMarketTrackCount>;
			if (playlistTrackCount != null) return playlistTrackCount;

			playlistTrackCount = new List<SpotifyPlaylistMarketTrackCount>();

			// Returns snapshot date mapped to the ISRCs in that day's track list. A list can hold
			// nulls for history rows that have no matching track row.
			var historicIsrcs = await GetPlaylistHistoricIsrcs(playlistId, startDate, endDate);

            // Flattens every day's ISRCs, drops the nulls and removes duplicates without regard to
            // case, so the market lookup sees each ISRC once. For example, the day lists [A, a,
            // null] and [B, A] reduce to [A, B].
            var allIsrcs = historicIsrcs
                .SelectMany(d => d.Value)
                .FilterNull()
                .Distinct(StringComparer.InvariantCultureIgnoreCase)
                .ToList();

            var sonyIsrcs = await _sonyMusicManager.GetSonyTrackMarketsAsync(allIsrcs);

            // Inverts ISRC to markets into market to ISRCs. For example, {X: [GB, SE]} and {Y:
            // [GB]} become {GB: [X, Y], SE: [X]}. Market keys use the default case-sensitive
            // comparison, so they must match the region manager's spelling exactly.
            var isSonyPerMarket = sonyIsrcs
                .SelectMany(info => info.Markets, (info, s) => new { Market = s, info.ISRC })
                .GroupBy(p => p.Market)
                .ToDictionary(k => k.Key,
                                v => v.Select(p => p.ISRC).ToList());

            var markets = await _spotifyRegionManager.GetAvailableRegionsAsync();
			foreach (var market in markets)
			{
				// Each market gets one track count per snapshot date, so a result covering 3
				// markets and 5 snapshot days holds 15 counts in all.
				var marketTrackCount = new SpotifyPlaylistMarketTrackCount { Market = market, TrackCounts = new List<SpotifyPlaylistTrackCount>() };
				foreach (var historicTracklist in historicIsrcs)
				{
                    // TotalTracks counts every row of the day, including rows with a null ISRC and
                    // repeated ISRCs. The matched count uses the market's ISRC list, and
                    // GetValueOrDefault yields null for a market with no entry, which gives zero.
                    marketTrackCount.TrackCounts.Add(new SpotifyPlaylistTrackCount { Date = historicTracklist.Key,
                            TotalTracks = historicTracklist.Value?.Count ?? 0,
                            SonyTracks = CalculateSonyTrackCount(historicTracklist.Value, isSonyPerMarket.GetValueOrDefault(market))
						});

				}

				playlistTrackCount.Add(marketTrackCount);

			}

			// The list is stored only after every market has been built, so an exception earlier
			// in the method leaves nothing cached for this key.
			_cacheHandler.Put(cacheKey , playlistTrackCount);

			return playlistTrackCount;
		}

        /// <summary>
        /// Intersect removes duplicates from the day's ISRCs and compares them with default,
        /// case-sensitive string equality. For example, the day list [A, A, B, null] with the
        /// market list [A, C] gives 1. The early return covers a market with no list at all, which
        /// GetValueOrDefault passes in as null.
        /// </summary>
        private int CalculateSonyTrackCount(List<string> playlistIsrcs, List<string> sonyIsrcs)
        {
            if (sonyIsrcs == null || !sonyIsrcs.Any())
            {
                return 0;
            }

            return playlistIsrcs.Intersect(sonyIsrcs).Count();
        }

        /// <summary>
        /// The dates are formatted as yyyy-MM-dd, so two ranges cover the same key only if their
        /// start and end days match.
        /// </summary>
        private string GetHistoricPlaylistTrackCountCacheKey(string playlistId, DateTime startDate, DateTime endDate)
		{
			return $@"SpotifyPlaylistManager_GetHistoricPlaylistTrackCount_{playlistId}_{startDate.ToString("yyyy-MM-dd")}_{endDate.ToString("yyyy-MM-dd")}";
		}

        /// <summary>
        /// Groups history rows by their Date into lists of ISRCs. The LEFT JOIN keeps history rows
        /// whose track id has no track row and yields a null ISRC for them. Both bounds of the
        /// range are inclusive.
        /// </summary>
        private async Task<Dictionary<DateTime, List<string>>> GetPlaylistHistoricIsrcs(string playlistId, DateTime startDate, DateTime endDate)
        {
            var historicIsrcs = new Dictionary<DateTime, List<string>>();

            using (var conn = await DatabaseHandler.GetOpenReadOnlyConnectionAsync())
            {
                // The day bounds are written into the SQL as text from ToNeutralShortDateString,
                // while the playlist id is a bound parameter.
                var cmd = new MySqlCommand($@"SELECT Date, track.ISRC as Isrc FROM tblSpotifyPlaylistTrackListHistory2 AS trackList LEFT JOIN tblSpotifyTrack2 track ON trackList.TrackId = track.TrackId WHERE PlaylistId = @playlistId AND Date >= '{startDate.ToNeutralShortDateString()}' AND Date <= '{endDate.ToNeutralShortDateString()}' ORDER BY Date", conn);
                cmd.Parameters.AddWithValue("@playlistId", playlistId);

                using (DbDataReader reader = await cmd.ExecuteReaderAsync())
                {
                    while (await reader.ReadAsync())
                    {
                        var date = reader.GetDateTime(0);
                        // The first row for a date creates that date's list, and later rows for
                        // the same date append to it.
                        if (!historicIsrcs.ContainsKey(date))
                        {
                            historicIsrcs.Add(date, new List<string>());
                        }

                        // A null ISRC is still added, so the total for that day counts the track
                        // even though it has no catalogue row.
                        var isrc = reader.IsDBNull(1) ? null : reader.GetString(1);
                        historicIsrcs[date].Add(isrc);
                    }
                }
            }

            return historicIsrcs;
        }

        /// <summary>
        /// Retrieves a list of historic and current playlists that a track appears in
        /// </summary>
        /// <param name="isrc"></param>
        /// <returns></returns>
        public async Task<List<HistoricPlaylistsTrackSummary>> GetHistoricPlaylistsWithTrackSummaryAsync(string isrc , bool excludeCurrentPlaylists = false)
        {
            // Each row describes one playlist that has ever held the ISRC, together with the
            // timestamps of the earliest and latest snapshots that contained it. The builder
            // decides whether playlists that currently hold the track are included.
            var playlistSummaries = new List<HistoricPlaylistsTrackSummary>();

            using (var conn = await DatabaseHandler.GetOpenReadOnlyConnectionAsync())
            {
                var cmd = BuildHistoricPlaylistsWithTrackSqlCommand(isrc, excludeCurrentPlaylists, conn);

                using (DbDataReader reader = await cmd.ExecuteReaderAsync())
                {
                    while (await reader.ReadAsync())
                    {
                        // Only duration and followers read through a fallback of 0. The remaining
                        // columns are read directly, so they are expected to be present on every
                        // row.
                        var spotifyPlaylist = reader.GetString("playlistUri");
                        var name = reader.GetString("name");
                        var description = reader.GetString("description");
                        var image = reader.GetString("image");
                        var user = reader.GetString("user");
                        var countryCode = reader.GetString("countryCode");
                        var duration = reader.GetIntOrFallback("duration", 0);
                        var trackCount = reader.GetInt32("trackCount");
                        var followers = reader.GetIntOrFallback("followers", 0);
                        var buzzCategoryId = reader.GetInt32("buzzCategoryId");
                        // These aliases come from the Timestamp column of the dates table, looked
                        // up for the first and last snapshot dates. They are not the bare Date
                        // values.
                        var earliestDate = reader.GetDateTime("earliestDate");
                        var latestDate = reader.GetDateTime("latestDate");

                        var playlist = new Contracts.Entities.SpotifyPlaylist
                        {
                            PlaylistUri = spotifyPlaylist,
                            Name = name,
                            Description = description,
                            Image = image,
                            User = user,
                            CountryCode = countryCode,
                            Duration = duration,
                            TrackCount = trackCount,
                            Followers = followers,
                            BuzzCategoryId = buzzCategoryId
                        };

                        playlistSummaries.Add(new HistoricPlaylistsTrackSummary
                        {
                            SpotifyPlaylist = playlist,
                            EarliestTrackDate = earliestDate,
                            LatestTrackDate = latestDate
                        });
                    }
                }

                // Returns from inside the using block, so the connection is disposed after the
                // list has been built.
                return playlistSummaries;
            }
        }

        /// <summary>
        /// Both branches first find, per playlist, the earliest and latest history date at which
        /// the ISRC appears. They then join the playlist and its followers row, join the dates
        /// table twice to turn those two dates into timestamps, and drop removed and ignored
        /// playlists. Because the followers join is an inner join, a playlist without a followers
        /// row is left out. The excluding branch also drops every playlist whose current track list
        /// still contains the ISRC, which leaves only the playlists the track has left.
        /// </summary>
        private static MySqlCommand BuildHistoricPlaylistsWithTrackSqlCommand(string isrc, bool excludeCurrentPlaylists, MySqlConnection conn)
        {
            MySqlCommand cmd;

            if (excludeCurrentPlaylists)
            {
                cmd = new MySqlCommand("SELECT pl.PlaylistUri, pl.Name, pl.Description, pl.Image, pl.User, pl.CountryCode, pl.Duration, pl.TrackCount, plf.Followers, pl.UpdateDate, pl.BuzzCategoryId, hd1.Timestamp as earliestDate, hd2.timestamp as latestDate FROM (" +
                                   "  SELECT hi.PlaylistId, MIN(hi.date) as earliestDate, MAX(hi.date) as latestDate" +
                                   "  FROM tblSpotifyPlaylistTrackListHistory2 AS hi" +
                                   "  INNER JOIN tblSpotifyTrack2 AS ti ON hi.trackId = ti.TrackId" +
                                   "  WHERE ti.ISRC = @isrc" +
                                   "  GROUP BY hi.playlistId) AS hi" +
                                   " INNER JOIN tblSpotifyPlaylist AS pl ON pl.PlaylistId = hi.PlaylistId" +
                                   " INNER JOIN tblSpotifyPlaylistFollowers AS plf ON plf.playlistId = hi.playlistId" +
                                   " INNER JOIN tblSpotifyPlaylistTrackListHistoryDates2 hd1 ON hi.playlistId = hd1.playlistId AND hi.earliestDate = hd1.Date" +
                                   " INNER JOIN tblSpotifyPlaylistTrackListHistoryDates2 hd2 ON hi.playlistId = hd2.playlistId AND hi.latestDate = hd2.Date" +

                                   " LEFT JOIN tblPlaylistIgnoredPlaylist AS ip ON ip.playlistId = pl.playlistId AND ip.musicServiceId = @spotifyMusicServiceId" +

                                   " WHERE pl.Removed = 0 AND ip.playlistId IS NULL" +
                                   " AND pl.playlistId NOT IN (" +
                                   "SELECT tl.playlistId" +
                                   " FROM tblSpotifyPlaylistTrackList2 AS tl" +
                                   " INNER JOIN tblSpotifyPlaylist AS p ON tl.playlistId = p.playlistId" +
                                   " INNER JOIN tblSpotifyTrack2 AS t2 ON tl.TrackId=t2.trackid" +
                                   " WHERE t2.isrc = @isrc AND p.Removed = 0)" +
                                   " GROUP BY pl.PlaylistUri", conn);
                // A named parameter may occur several times in MySQL command text. In the
                // excluding branch @isrc appears in both the history subquery and the NOT IN
                // subquery, and one binding serves both.
                cmd.Parameters.AddWithValue("@spotifyMusicServiceId", MusicService.Spotify);
                cmd.Parameters.AddWithValue("@isrc", isrc);
            }
            else
            {
                cmd = new MySqlCommand("SELECT pl.PlaylistUri, pl.Name, pl.Description, pl.Image, pl.User, pl.CountryCode, pl.Duration, pl.TrackCount, plf.Followers, pl.UpdateDate, pl.BuzzCategoryId, hd1.Timestamp as earliestDate, hd2.timestamp as latestDate FROM (" +
                                   "  SELECT hi.playlistId, MIN(hi.date) as earliestDate, MAX(hi.date) as latestDate" +
                                   "  FROM tblSpotifyPlaylistTrackListHistory2 AS hi" +
                                   "  INNER JOIN tblSpotifyTrack2 AS ti ON hi.trackId = ti.TrackId" +
                                   "  WHERE ti.ISRC = @isrc" +
                                   "  GROUP BY hi.playlistId) AS hi" +
                                   " INNER JOIN tblSpotifyPlaylist AS pl ON pl.playlistId = hi.playlistId " +
                                   " INNER JOIN tblSpotifyPlaylistFollowers AS plf ON plf.playlistId = hi.playlistId" +
                                   " INNER JOIN tblSpotifyPlaylistTrackListHistoryDates2 hd1 ON hi.playlistId = hd1.playlistId AND hi.earliestDate = hd1.Date" +
                                   " INNER JOIN tblSpotifyPlaylistTrackListHistoryDates2 hd2 ON hi.playlistId = hd2.playlistId AND hi.latestDate = hd2.Date" +

                                   " LEFT JOIN tblPlaylistIgnoredPlaylist AS ip ON ip.playlistId = pl.playlistUri AND ip.musicServiceId = @spotifyMusicServiceId" +

                                   " WHERE pl.Removed = 0 AND ip.playlistID IS NULL", conn);

                // The same two parameters as the other branch. Here @isrc occurs only in the
                // history subquery.
                cmd.Parameters.AddWithValue("@spotifyMusicServiceId", MusicService.Spotify);
                cmd.Parameters.AddWithValue("@isrc", isrc);
            }

            return cmd;
        }

        /// <summary>
        /// Gets the historic track list for a given playlist and date
        /// </summary>
        /// <param name="playlistId"></param>
        /// <param name="date"></param>
        /// <returns></returns>
        public async Task<List<TracklistItem>> GetHistoricTrackListAsync(string playlistId, string date)
        {
            // Rebuilds the track list of one stored snapshot in playlist order, then fills in the
            // artists in a second query over the same connection.
            var tracklistItems = new List<TracklistItem>();

            using (var conn = await DatabaseHandler.GetOpenReadOnlyConnectionAsync())
            {
                // Key is a reserved word in MySQL, so the column is quoted with backticks. The
                // GROUP BY covers every selected column except upc. It folds rows that are exact
                // duplicates of each other, but a track linked to two albums still yields one row
                // per album at the same PlaylistIndex.
                using (var cmd = new MySqlCommand($@"" +
                                                  "SELECT " +
                                                  "tl.PlaylistIndex, " +
                                                  "tl.TrackId, " +
                                                  "t.Name as TrackName, " +
                                                  "t.ISRC, " +
                                                  "alb.AlbumId, " +
                                                  "alb.Name as albumName, " +
                                                  "alb.upc, " +
                                                  "tl.Popularity, " +
                                                  "t.Danceability, " +
                                                  "t.Energy, " +
                                                  "t.`Key`, " +
                                                  "t.Loudness, " +
                                                  "t.Mode, " +
                                                  "t.Speechiness, " +
                                                  "t.Acousticness, " +
                                                  "t.Instrumentalness, " +
                                                  "t.Liveness, " +
                                                  "t.Valence, " +
                                                  "t.Tempo " +
                                                  "" +
                                                  "FROM tblSpotifyPlaylistTrackListHistory2 tl " +
                                                  "LEFT JOIN tblSpotifyTrack2 t ON tl.TrackId = t.TrackId " +
                                                  "LEFT JOIN tblSpotifyTrackAlbum talb ON t.TrackId = talb.TrackId " +
                                                  "LEFT JOIN tblSpotifyAlbum alb ON talb.AlbumId = alb.AlbumId " +
                                                  "WHERE tl.playlistId = @playlistId AND tl.Date = @date " +
                                                  "GROUP BY tl.PlaylistIndex, " +
                                                  "tl.TrackId, " +
                                                  "t.Name, " +
                                                  "t.ISRC, " +
                                                  "alb.AlbumId, " +
                                                  "alb.Name, " +
                                                  "tl.Popularity, " +
                                                  "t.Danceability, " +
                                                  "t.Energy, " +
                                                  "t.`Key`, " +
                                                  "t.Loudness, " +
                                                  "t.Mode, " +
                                                  "t.Speechiness, " +
                                                  "t.Acousticness, " +
                                                  "t.Instrumentalness, " +
                                                  "t.Liveness, " +
                                                  "t.Valence, " +
                                                  "t.Tempo " +
                                                  "ORDER BY PlaylistIndex ASC", conn))
                {
                    // The date is passed as a string, so its text must be a form MySQL can compare
                    // with the Date column.
                    cmd.Parameters.AddWithValue("@playlistId", playlistId);
                    cmd.Parameters.AddWithValue("@date", date);

                    using (DbDataReader reader = await cmd.ExecuteReaderAsync())
                    {
                        while (await reader.ReadAsync())
                        {
                            // The position is read here and passed in, so that
                            // GetPreviousTracksAsync can reuse BuildTracklistItem with a fixed
                            // position of 0.
                            var playlistIndex = reader.GetInt32("PlaylistIndex");
                            var trackItem = BuildTracklistItem(playlistIndex, reader);

                            tracklistItems.Add(trackItem);
                        }
                    }
                }

                // The artist query builds an IN list from the track ids, so it runs only when
                // there is at least one track.
                if (tracklistItems.Any())
                {
                    // Reuses the open connection. The first reader has already been disposed at
                    // this point, which matters because a MySQL connection can have only one open
                    // reader at a time.
                    tracklistItems = await LoadArtistsAsync(conn, tracklistItems);
                }
            }

            return tracklistItems;
        }

        /// <summary>
        /// Loads the artists of all distinct track ids in one query, groups them by track id in
        /// ArtistOrder, then writes them onto the items. The items are changed in place, and the
        /// same list is returned.
        /// </summary>
        private async Task<List<TracklistItem>> LoadArtistsAsync(MySqlConnection conn, List<TracklistItem> tracklistItems) 
        {
            
            var allTrackArtists = new Dictionary<string, List<SpotifyArtistReferenceViewModel>>();
            var trackIds = tracklistItems.Select(t => t.TrackId).Distinct();

            // Get Artists for all Tracks
            using (var cmd = conn.CreateCommand())
            {
                // The doubled braces in this interpolated string produce a literal {0}, which
                // string.Format then replaces with the list of ids. For example, the ids a and b
                // become 'a','b', each escaped with MySqlHelper.EscapeString before quoting.
                var sql = $"SELECT ta.trackId, a.Name as ArtistName, a.ArtistId FROM tblSpotifyArtist a LEFT JOIN tblSpotifyTrackArtist ta ON ta.artistId = a.artistId WHERE ta.TrackId IN ({{0}}) ORDER BY ta.ArtistOrder ASC";
                sql = string.Format(sql, string.Join(",", trackIds.Select(t => "'" + MySqlHelper.EscapeString(t) + "'")));
                cmd.CommandText = sql;

                using (var reader = await cmd.ExecuteReaderAsync())
                {
                    while (await reader.ReadAsync())
                    {
                        // Rows arrive sorted by ArtistOrder, so appending them keeps each track's
                        // artists in that order. The first one later becomes ArtistName.
                        var trackId = reader.GetString("trackId");
                        var artistName = reader.GetString("artistName");
                        var artistId = reader.GetString("artistId");

                        var artist = new SpotifyArtistReferenceViewModel
                        {
                            Name = artistName,
                            Uri = SpotifyLink.FromArtistId(artistId).Uri
                        };

                        // The first row for a track creates its list, and later rows for the same
                        // track append to it.
                        var artists = allTrackArtists.GetValueOrDefault(trackId);
                        if (artists == null)
                        {
                            allTrackArtists.Add(trackId, new List<SpotifyArtistReferenceViewModel> { artist });
                        }
                        else
                        {
                            artists.Add(artist);
                        }
                    }
                }
            }

            // Assign track list items the artist details
            foreach (var track in tracklistItems)
            {
                // A track with no artist rows gets an empty list and a null ArtistName. Items that
                // share a track id are given the same list instance.
                var artists = allTrackArtists.GetValueOrDefault(track.TrackId);
                track.Artists = artists ?? new List<SpotifyArtistReferenceViewModel>();
                track.ArtistName = artists?.FirstOrDefault()?.Name;
            }

            return tracklistItems;
        }

        /// <summary>
        /// Maps one reader row into a TracklistItem, looking up columns by name. The numeric audio
        /// features go through the OrDefault helpers and the string fields through plain GetString.
        /// Both GetHistoricTrackListAsync and GetPreviousTracksAsync select every column read here,
        /// so a change to one of them must keep this list of columns in step.
        /// </summary>
        private static TracklistItem BuildTracklistItem(int playlistIndex, DbDataReader reader)
        {
            return new TracklistItem
            {
                Position = playlistIndex,
                TrackId = reader.GetString("TrackId"),
                TrackName = reader.GetString("TrackName"),
                ISRC = reader.GetString("isrc"),
                AlbumId = reader.GetString("albumId"),
                AlbumName = reader.GetString("AlbumName"),
                Popularity = reader.GetIntOrDefault("popularity"),
                Danceability = reader.GetFloatOrDefault("Danceability"),
                Energy = reader.GetFloatOrDefault("Energy"),
                AudioKey = reader.GetIntOrDefault("Key"),
                Loudness = reader.GetFloatOrDefault("Loudness"),
                AudioMode = reader.GetIntOrDefault("Mode"),
                Speechiness = reader.GetFloatOrDefault("Speechiness"),
                Acousticness = reader.GetFloatOrDefault("Acousticness"),
                Instrumentalness = reader.GetFloatOrDefault("Instrumentalness"),
                Liveness = reader.GetFloatOrDefault("Liveness"),
                Valence = reader.GetFloatOrDefault("Valence"),
                Tempo = reader.GetFloatOrDefault("Tempo"),
                AlbumUpc = reader.GetString("upc")
            };
        }

        /// <summary>
        /// Gets a list of available historic track list dates for a given playlist with the date and associated timestamp
        /// </summary>
        /// <param name="playlistId"></param>
        /// <returns></returns>
        public async Task<Dictionary<DateTime, DateTime>> GetAvailableHistoricTrackListDatesAsync(string playlistId, DateTime? date = null)
        {
            // Maps each snapshot date of the playlist to its timestamp, newest first. When a date
            // is given, the "@date IS NULL OR" clause reduces the result to at most that day.
            // Dictionary.Add requires each Date to come back only once, and DISTINCT applies to
            // the Date and Timestamp pair, so this depends on the dates table holding one
            // timestamp per playlist and day.
            var dates = new Dictionary<DateTime, DateTime>();

            using (var conn = await DatabaseHandler.GetOpenReadOnlyConnectionAsync())
            {
                var cmd = new MySqlCommand("SELECT DISTINCT(Date), Timestamp FROM tblSpotifyPlaylistTrackListHistoryDates2 WHERE PlaylistId = @playlistId AND (@date IS NULL OR Date = @date) ORDER BY Date DESC", conn);
                cmd.Parameters.AddWithValue("@playlistId", playlistId);
                cmd.Parameters.AddWithValue("@date", date);

                using (DbDataReader reader = await cmd.ExecuteReaderAsync())
                {
                    while (await reader.ReadAsync())
                    {
                        dates.Add(reader.GetDateTime(0), reader.GetDateTime(1));
                    }
                }
            }

            return dates;
        }

        public async Task AddSpotifyTrackListHistory(string playlistId, List<UpdatePlaylistTrack> tracks, DateTime currentDate)
        {
            // A null or empty list writes nothing at all, not even the date row, so that day will
            // not appear among the playlist's snapshot dates.
            if (tracks == null || !tracks.Any())
            {
                return;
            }

            // Uses the general connection rather than a read-only one, because this method writes.
            using (var conn = await DatabaseHandler.GetOpenConnectionAsync())
            {
                using (var tran = await conn.BeginTransactionAsync())
                {
                    try
                    {
                        // INSERT IGNORE skips rows that clash with an existing unique key instead
                        // of failing, so writing the same day twice does not abort the
                        // transaction.
                        var sql = "INSERT IGNORE INTO tblSpotifyPlaylistTrackListHistory2 (PlaylistId, Date, TrackId, PlaylistIndex, Popularity) VALUES ";

                        // The index of Select becomes a zero-based PlaylistIndex in list order.
                        // For example, tracks [x, y] produce
                        // ('pid','<day>','x',0,p1),('pid','<day>','y',1,p2). The date is formatted
                        // with a fixed culture rather than the server's current one, so the
                        // literal does not change with machine settings.
                        var values = tracks.Select((t, index) => t)
                            .Select((track, index) => "(" + string.Join(",", $"'{MySqlHelper.EscapeString(playlistId)}'", $"'{currentDate.ToString(System.Globalization.CultureInfo.GetCultureInfo("sv-SE"))}'", $"'{MySqlHelper.EscapeString(track.Track.Id)}'", index, track.Track.Popularity) + ")")
                            .ToList();

                        // The whole day goes into one multi-row INSERT statement, and that
                        // statement is enlisted in the transaction.
                        var cmd = new MySqlCommand(sql + string.Join(",", values), conn, tran);
                        await cmd.ExecuteNonQueryAsync();

                        // Records the day in the dates table that every reader joins against. Its
                        // PlaylistId and date values must match the track rows above for those
                        // joins to find them.
                        var datesCmd = new MySqlCommand("INSERT IGNORE INTO tblSpotifyPlaylistTrackListHistoryDates2 (PlaylistId, Date) VALUES (@playlistId, @date)", conn, tran);
                        datesCmd.Parameters.AddWithValue("@playlistId", playlistId);
                        datesCmd.Parameters.AddWithValue("@date", currentDate);
                        await datesCmd.ExecuteNonQueryAsync();

                        // Commits only after both inserts have succeeded, so the track rows and
                        // the date row become visible together.
                        tran.Commit();
                    }
                    catch (Exception)
                    {
                        // Rolls back both inserts before rethrowing the original exception to the
                        // caller.
                        tran.Rollback();
                        throw;
                    }
                }
            }
        }

        /// <summary>
        /// Returns a list of track playlist summaries for all tracks by ISRC
        /// </summary>
        /// <param name="isrcs"></param>
        /// <returns></returns>
        public async Task<IEnumerable<TrackPlaylistSummary>> GetPlaylistSummaryByISRCAsync(IEnumerable<string> isrcs)
        {
            // The inner query reduces rows to one per ISRC and playlist, so a track listed twice
            // in a playlist counts once. The outer query counts playlists per ISRC and category
            // and sums their current followers. For example, ISRC X in P1 (category 1, 100
            // followers), P2 (category 1, 50) and P3 (category 5, 10) gives the rows (X,1,2,150)
            // and (X,5,1,10).
            var results = new List<TrackPlaylistSummary>();

            using (var conn = await DatabaseHandler.GetOpenReadOnlyConnectionAsync())
            {
                // Perform a separate query but for each isrc, as joining on tblSpotifyPlaylist slows it down considerably
                var cmd = new MySqlCommand($"SELECT tl.ISRC, p.buzzCategoryId, COUNT(*) as playlistCount, SUM(pf.followers) as followers FROM (" +
                                           $" SELECT t.ISRC, tl.PlaylistId" +
                                           $" FROM tblSpotifyPlaylistTrackList2 AS tl" +
                                           $" INNER JOIN tblSpotifyTrack2 AS t ON t.trackId = tl.trackId" +
                                           $" WHERE t.ISRC IN ({string.Join(",", isrcs.Select(t => "'" + MySqlHelper.EscapeString(t) + "'"))})" +
                                           $" GROUP BY t.isrc, tl.PlaylistId) AS tl" +
                                           $" INNER JOIN tblSpotifyPlaylist AS p ON tl.playlistId = p.playlistId" +
                                           $" LEFT JOIN tblSpotifyPlaylistFollowers AS pf ON pf.PlaylistId = p.PlaylistId" +
                                           $" LEFT JOIN tblPlaylistIgnoredPlaylist AS ip ON ip.playlistId = p.playlistUri AND ip.musicServiceId = @spotifyMusicServiceId" +
                                           $" WHERE p.Removed = 0 AND ip.playlistID IS NULL" +
                                           $" GROUP BY tl.ISRC, p.buzzCategoryId", conn);

                // This is the only bound parameter. The ISRCs are written into the text as
                // escaped, quoted literals.
                cmd.Parameters.AddWithValue("@spotifyMusicServiceId", MusicService.Spotify);

                using (DbDataReader reader = await cmd.ExecuteReaderAsync())
                {
                    while (await reader.ReadAsync())
                    {
                        // SUM over only NULL followers, as the LEFT JOIN produces for playlists
                        // without a followers row, returns NULL, and the fallback turns that into
                        // 0.
                        var isrc = reader.GetString("ISRC");
                        var buzzCategoryId = reader.GetIntOrDefault("BuzzCategoryId");
                        var playlistCount = reader.GetIntOrFallback("PlaylistCount", 0);
                        var followers = reader.GetIntOrFallback("followers", 0);

                        results.Add(new TrackPlaylistSummary
                        {
                            Identifier = isrc,
                            BuzzCategoryId = buzzCategoryId,
                            PlaylistCount = playlistCount,
                            Followers = followers
                        });
                    }
                }
            }

            return results;
        }

        /// <summary>
        /// Same counting as GetPlaylistSummaryByISRCAsync, but keyed by track id, which the current
        /// track list table holds directly, so no join to the track table is needed. Identifier
        /// holds the track id.
        /// </summary>
        public async Task<List<TrackPlaylistSummary>> GetPlaylistSummaryByTrackIdAsync(List<string> trackIds)
        {
            var results = new List<TrackPlaylistSummary>();

            using (var conn = await DatabaseHandler.GetOpenReadOnlyConnectionAsync())
            {
                // Perform a separate query but for each isrc, as joining on tblSpotifyPlaylist slows it down considerably
                var cmd = new MySqlCommand($"SELECT tl.trackId, p.buzzCategoryId, COUNT(*) as playlistCount, SUM(pf.followers) as followers FROM (" +
                                           $" SELECT TrackId, PlaylistId" +
                                           $" FROM tblSpotifyPlaylistTrackList2" +
                                           $" WHERE TrackId IN ({string.Join(",", trackIds.Select(t => "'" + MySqlHelper.EscapeString(t) + "'"))})" +
                                           $" GROUP BY TrackId, PlaylistId) as tl" +
                                           $" INNER JOIN tblSpotifyPlaylist AS p ON tl.playlistId = p.playlistId" +
                                           $" LEFT JOIN tblSpotifyPlaylistFollowers AS pf ON pf.PlaylistId = p.PlaylistId" +
                                           $" LEFT JOIN tblPlaylistIgnoredPlaylist AS ip ON ip.playlistId=p.playlistUri AND ip.musicServiceId=@spotifyMusicServiceId" +
                                           $" WHERE p.Removed = 0 AND ip.playlistId IS NULL" +
                                           $" GROUP BY tl.TrackId, p.buzzCategoryId", conn);

                cmd.Parameters.AddWithValue("@spotifyMusicServiceId", MusicService.Spotify);

                using (DbDataReader reader = await cmd.ExecuteReaderAsync())
                {
                    while (await reader.ReadAsync())
                    {
                        var trackId = reader.GetString("trackId");
                        var buzzCategoryId = reader.GetIntOrDefault("buzzCategoryId");
                        var playlistCount = reader.GetIntOrFallback("playlistCount", 0);
                        var followers = reader.GetIntOrFallback("followers", 0);

                        results.Add(new TrackPlaylistSummary
                        {
                            Identifier = trackId,
                            BuzzCategoryId = buzzCategoryId,
                            PlaylistCount = playlistCount,
                            Followers = followers
                        });
                    }
                }
            }

            return results;
        }

        /// <summary>
        /// Returns a list of historic track playlist summaries for all tracks by ISRC and date
        /// </summary>
        /// <param name="isrcs"></param>
        /// <param name="date"></param>
        /// <returns></returns>
        public async Task<IEnumerable<TrackPlaylistSummary>> GetPlaylistHistorySummaryByISRCAsync(IEnumerable<string> isrcs, DateTime? date)
        {
            // For each ISRC and playlist, the inner query picks the latest history date on which
            // the ISRC was present, or the given date when one is supplied. Follower history is
            // then joined on that same date. For example, if P held X on day 1 and day 3 and no
            // date is given, P counts once, with its followers from day 3.
            var results = new List<TrackPlaylistSummary>();
            using (var conn = await DatabaseHandler.GetOpenReadOnlyConnectionAsync())
            {
                var cmd = new MySqlCommand($"SELECT hl.ISRC, p.BuzzCategoryId, COUNT(*) as playlistCount, SUM(ps.followers) as followers FROM " +
                                           $" (SELECT t.isrc, h.PlaylistId, MAX(date) as date " +
                                           $" FROM tblSpotifyPlaylistTrackListHistory2 AS h " +
                                           $" INNER JOIN tblSpotifyTrack2 AS t ON t.trackId = h.trackId " +
                                           $" WHERE t.ISRC IN ({string.Join(",", isrcs.Select(t => "'" + MySqlHelper.EscapeString(t) + "'"))}) AND (@date IS NULL OR h.date=@date) " +
                                           $" GROUP BY t.isrc, h.playlistId " +
                                           $" ) AS hl INNER JOIN tblSpotifyPlaylist as p ON p.playlistId = hl.playlistId" +
                                           $" LEFT JOIN tblPlaylistIgnoredPlaylist AS ip ON ip.playlistId=p.playlistUri AND ip.musicServiceId=@spotifyMusicServiceId" +
                                           $" LEFT JOIN tblSpotifyPlaylistFollowerHistory AS ps ON ps.playlistId = p.playlistId AND ps.date = hl.date " +
                                           $" WHERE p.Removed = 0 AND ip.playlistId IS NULL" +
                                           $" GROUP BY hl.isrc, p.buzzCategoryId", conn);
                // The cast gives both sides of ?? the type object. Passing DBNull makes "@date IS
                // NULL" true, which removes the date filter.
                cmd.Parameters.AddWithValue("@date", date ?? (object)DBNull.Value);
                cmd.Parameters.AddWithValue("@spotifyMusicServiceId", MusicService.Spotify);

                using (DbDataReader reader = await cmd.ExecuteReaderAsync())
                {
                    while (await reader.ReadAsync())
                    {
                        var isrc = reader.GetString("isrc");
                        var buzzCategoryId = reader.GetIntOrDefault("buzzCategoryId");
                        var playlistCount = reader.GetIntOrFallback("playlistCount", 0);
                        var followers = reader.GetIntOrFallback("followers", 0);

                        results.Add(new TrackPlaylistSummary
                        {
                            Identifier = isrc,
                            BuzzCategoryId = buzzCategoryId,
                            PlaylistCount = playlistCount,
                            Followers = followers
                        });
                    }
                }
            }

            return results;
        }

        /// <summary>
        /// Returns a list of historic track playlist summaries for all tracks by Track Id and date
        /// </summary>
        /// <param name="trackIds"></param>
        /// <param name="date"></param>
        /// <returns></returns>
        public async Task<List<TrackPlaylistSummary>> GetPlaylistHistorySummaryByTrackIdAsync(List<string> trackIds, DateTime? date)
        {
            // Same as GetPlaylistHistorySummaryByISRCAsync, but filtered and grouped by track id
            // straight from the history table, without the track table join.
            var results = new List<TrackPlaylistSummary>();
            using (var conn = await DatabaseHandler.GetOpenReadOnlyConnectionAsync())
            {

                var cmd = new MySqlCommand($"SELECT hl.trackId, p.BuzzCategoryId, COUNT(*) as playlistCount, SUM(ps.followers) as followers " +
                                           $" FROM " +
                                           $" (SELECT h.trackId, h.PlaylistId, MAX(date) as date" +
                                           $" FROM tblSpotifyPlaylistTrackListHistory2 AS h" +
                                           $" WHERE h.TrackId IN ({string.Join(",", trackIds.Select(t => "'" + MySqlHelper.EscapeString(t) + "'"))}) AND (@date IS NULL OR h.date=@date) " +
                                           $" GROUP BY h.TrackId, h.playlistId " +
                                           $" ) AS hl INNER JOIN tblSpotifyPlaylist as p ON p.playlistId = hl.playlistId" +
                                           $" LEFT JOIN tblSpotifyPlaylistFollowerHistory AS ps ON ps.playlistId = p.playlistId AND ps.date = hl.date" +
                                           $" LEFT JOIN tblPlaylistIgnoredPlaylist AS ip ON ip.playlistId = p.playlistUri AND ip.musicServiceId = @spotifyMusicServiceId" +
                                           $" WHERE p.Removed = 0 AND ip.playlistID IS NULL" +
                                           $" GROUP BY hl.TrackId, p.buzzCategoryId", conn);
                cmd.Parameters.AddWithValue("@date", date ?? (object)DBNull.Value);
                cmd.Parameters.AddWithValue("@spotifyMusicServiceId", MusicService.Spotify);

                using (DbDataReader reader = await cmd.ExecuteReaderAsync())
                {
                    while (await reader.ReadAsync())
                    {
                        var trackId = reader.GetString("trackId");
                        var buzzCategoryId = reader.GetIntOrDefault("buzzCategoryId");
                        var playlistCount = reader.GetIntOrFallback("playlistCount", 0);
                        var followers = reader.GetIntOrFallback("followers", 0);

                        results.Add(new TrackPlaylistSummary
                        {
                            Identifier = trackId,
                            BuzzCategoryId = buzzCategoryId,
                            PlaylistCount = playlistCount,
                            Followers = followers
                        });
                    }
                }
            }

            return results;
        }

        /// <summary>
        /// Returns a list of historic track playlist summaries for all tracks by Track Id and date that are no longer in any current playlists
        /// </summary>
        /// <param name="trackIds"></param>
        /// <param name="date"></param>
        /// <returns></returns>
        public async Task<IEnumerable<TrackPlaylistSummary>> GetPlaylistHistoricOnlySummaryByTrackIdAsync(List<string> trackIds, DateTime? date)
        {
            // Builds the IN list through Maybe.ToCommaSeparated rather than the inline quoting
            // used by the sibling methods. Apart from the extra current-list join, the counting
            // and follower lookup match GetPlaylistHistorySummaryByTrackIdAsync.
            var results = new List<TrackPlaylistSummary>();
            using (var conn = await DatabaseHandler.GetOpenReadOnlyConnectionAsync())
            {
                // This performs a left join on all playlists the track has been in that are not in List2, meaning it has left the playlist
                var cmd = new MySqlCommand($"SELECT hl.trackId, p.BuzzCategoryId, COUNT(*) as playlistCount, SUM(ps.followers) as followers " +
                                           $" FROM " +
                                           $" (SELECT h.trackId, h.PlaylistId, MAX(date) as date" +
                                           $" FROM tblSpotifyPlaylistTrackListHistory2 AS h" +
                                           $" WHERE h.TrackId IN ({Maybe.ToCommaSeparated(trackIds)}) AND (@date IS NULL OR h.date=@date) " +
                                           $" GROUP BY h.TrackId, h.playlistId " +
                                           $" ) AS hl INNER JOIN tblSpotifyPlaylist as p ON p.playlistId = hl.playlistId" +
                                           $" LEFT JOIN tblSpotifyPlaylistFollowerHistory AS ps ON ps.playlistId = p.playlistId AND ps.date = hl.date" +
                                           $" LEFT JOIN tblSpotifyPlaylistTrackList2 AS tl ON hl.TrackId = tl.TrackId AND tl.PlaylistId = p.PlaylistId" +
                                           $" LEFT JOIN tblPlaylistIgnoredPlaylist AS ip ON ip.playlistId=p.playlistUri AND ip.musicServiceId=@spotifyMusicServiceId" +
                                           $" WHERE p.Removed = 0 AND tl.PlaylistId IS NULL AND ip.playlistId IS NULL" +
                                           $" GROUP BY hl.TrackId, p.buzzCategoryId", conn);

                // A null date becomes DBNull, so each playlist's latest snapshot holding the track
                // is used.
                cmd.Parameters.AddWithValue("@date", date ?? (object)DBNull.Value);
                cmd.Parameters.AddWithValue("@spotifyMusicServiceId", MusicService.Spotify);
                using (DbDataReader reader = await cmd.ExecuteReaderAsync())
                {
                    while (await reader.ReadAsync())
                    {
                        var trackId = reader.GetString("trackId");
                        var buzzCategoryId = reader.GetIntOrDefault("buzzCategoryId");
                        var playlistCount = reader.GetIntOrFallback("playlistCount", 0);
                        var followers = reader.GetIntOrFallback("followers", 0);

                        results.Add(new TrackPlaylistSummary
                        {
                            Identifier = trackId,
                            BuzzCategoryId = buzzCategoryId,
                            PlaylistCount = playlistCount,
                            Followers = followers
                        });
                    }
                }
            }

            return results;
        }

        /// <summary>
        /// Returns a list of historic track playlist summaries for all tracks by ISRC that are no longer in any current playlists
        /// </summary>
        /// <param name="isrcs"></param>
        /// <param name="date"></param>
        /// <returns></returns>
        public async Task<IEnumerable<TrackPlaylistSummary>> GetPlaylistHistoricOnlySummaryByIsrcAsync(IEnumerable<string> isrcs, DateTime? date)
        {
            // Works like the track-id variant, but current membership is checked by ISRC. A
            // playlist therefore counts as left only when no track with that ISRC remains in it,
            // even under another track id.
            var results = new List<TrackPlaylistSummary>();

            // Built once and used in both IN lists: the history subquery and the current-list
            // subquery.
            var inIsrc = Maybe.ToCommaSeparated(isrcs);
            using (var conn = await DatabaseHandler.GetOpenReadOnlyConnectionAsync())
            {
                // This performs a left join on all playlists the track has been in that are not in List2, meaning it has left the playlist
                var cmd = new MySqlCommand($"SELECT hl.isrc, p.BuzzCategoryId, COUNT(*) as playlistCount, SUM(ps.followers) as followers FROM " +
                                           $" (SELECT t.isrc, h.PlaylistId, MAX(date) as date " +
                                           $" FROM tblSpotifyPlaylistTrackListHistory2 AS h " +
                                           $" INNER JOIN tblSpotifyTrack2 AS t ON h.TrackId = t.TrackId" +
                                           $" WHERE t.isrc IN ({inIsrc}) AND (@date IS NULL OR h.date=@date) " +
                                           $" GROUP BY t.isrc, h.playlistId) AS hl INNER JOIN tblSpotifyPlaylist as p ON p.playlistId = hl.PlaylistId" +
                                           $" LEFT JOIN (SELECT t.isrc, tl.PlaylistId " +
                                           $" FROM tblSpotifyPlaylistTrackList2 AS tl " +
                                           $" LEFT JOIN tblSpotifyTrack2 AS t ON tl.TrackId = t.trackId WHERE t.isrc " +
                                           $" IN ({inIsrc})) AS tl ON hl.isrc = tl.isrc AND hl.PlaylistId = tl.PlaylistId" +
                                           $" LEFT JOIN tblSpotifyPlaylistFollowerHistory AS ps ON ps.playlistId = p.playlistId AND ps.date = hl.date" +
                                           $" LEFT JOIN tblPlaylistIgnoredPlaylist AS ip ON ip.playlistId=p.playlistUri AND ip.musicServiceId=@spotifyMusicServiceId" +
                                           $" WHERE p.Removed = 0 AND tl.PlaylistId IS NULL AND ip.playlistId IS NULL" +
                                           $" GROUP BY hl.isrc, p.BuzzCategoryId", conn);
                cmd.Parameters.AddWithValue("@date", date ?? (object)DBNull.Value);
                cmd.Parameters.AddWithValue("@spotifyMusicServiceId", MusicService.Spotify);
                using (DbDataReader reader = await cmd.ExecuteReaderAsync())
                {
                    while (await reader.ReadAsync())
                    {
                        var isrc = reader.GetString("isrc");
                        var buzzCategoryId = reader.GetIntOrDefault("buzzCategoryId");
                        var playlistCount = reader.GetIntOrFallback("playlistCount", 0);

                        results.Add(new TrackPlaylistSummary
                        {
                            Identifier = isrc,
                            BuzzCategoryId = buzzCategoryId,
                            PlaylistCount = playlistCount
                        });
                    }
                }
            }

            return results;
        }

        /// <summary>
        /// Returns the historic positions of a track in a playlist for each date between the start and end date,
        /// together with the number of tracks in the playlist on that date
        /// </summary>
        /// <param name="playlistId"></param>
        /// <param name="isrc"></param>
        /// <param name="startDate"></param>
        /// <param name="endDate"></param>
        /// <returns></returns>
        public async Task<List<HistoricTrackPosition>> GetHistoricTrackPositionsAsync(string playlistId, string isrc, DateTime startDate, DateTime endDate)
        {
            // The self-join with h2 pairs the track's row with every row of the same snapshot, so
            // COUNT gives the size of the playlist that day. Grouping by ISRC and date yields one
            // row per snapshot day, and BETWEEN includes both bounds. For example, a 40-track
            // snapshot with the track at index 3 gives Position 3 and TotalTracks 40.
            var results = new List<HistoricTrackPosition>();
            using (var conn = await DatabaseHandler.GetOpenReadOnlyConnectionAsync())
            {
                var cmd = new MySqlCommand("SELECT h.PlaylistIndex, d.Timestamp, COUNT(h2.TrackId) as trackCount FROM tblSpotifyPlaylistTrackListHistory2 AS h" +
                                           " INNER JOIN tblSpotifyTrack2 AS t ON h.trackId = t.trackId" +
                                           " INNER JOIN tblSpotifyPlaylistTrackListHistoryDates2 AS d ON h.playlistId = d.playlistId AND h.date = d.date" +
                                           " INNER JOIN tblSpotifyPlaylistTrackListHistory2 AS h2 ON h2.playlistId = h.playlistId AND h2.Date = h.Date" +
                                           " WHERE h.playlistId = @playlistId AND t.isrc = @isrc AND h.date BETWEEN @startDate AND @endDate" +
                                           " GROUP BY t.isrc, h.date", conn);

                cmd.Parameters.AddWithValue("@playlistId", playlistId);
                cmd.Parameters.AddWithValue("@isrc", isrc);
                cmd.Parameters.AddWithValue("@startDate", startDate);
                cmd.Parameters.AddWithValue("@endDate", endDate);

                using (DbDataReader reader = await cmd.ExecuteReaderAsync())
                {
                    while (await reader.ReadAsync())
                    {
                        var position = reader.GetInt32("playlistIndex");
                        // Date is filled from the dates table's timestamp through GetUtcDateTime,
                        // not from the bare history date.
                        var timestamp = reader.GetUtcDateTime("timestamp");
                        var totalTracks = reader.GetInt32("trackCount");

                        results.Add(new HistoricTrackPosition
                        {
                            Position = position,
                            Date = timestamp,
                            TotalTracks = totalTracks
                        });
                    }
                }
            }

            return results;
        }

        /// <summary>
        /// One playlist's start and end position for one ISRC, filled by
        /// GetHistoricTrackPositionChangeAsync. The positions are stored PlaylistIndex values,
        /// which AddSpotifyTrackListHistory writes from zero.
        /// </summary>
        public class TrackPositionChange
        {
            /// <summary>
            /// Built by prefixing the stored playlist id with "spotify:playlist:".
            /// </summary>
            public string PlaylistUri { get; set; }
            public string ISRC { get; set; }
            public int StartPosition { get; set; }
            public DateTime StartTimestamp { get; set; }
            public int EndPosition { get; set; }
            public DateTime EndTimestamp { get; set; }
        }

        /// <summary>
        /// The inner joins require the track to be in the playlist on exactly the start day and
        /// exactly the end day. A playlist missing it on either day returns no row. For example,
        /// index 10 on the start day and 4 on the end day give StartPosition 10 and EndPosition 4.
        /// </summary>
        public async Task<List<TrackPositionChange>> GetHistoricTrackPositionChangeAsync(string isrc, List<string> playlistIds, DateTime startDate, DateTime endDate)
        {
            var results = new List<TrackPositionChange>();
            using (var conn = await DatabaseHandler.GetOpenReadOnlyConnectionAsync())
            {
                var sql = $"SELECT h.playlistId, h.PlaylistIndex as startPosition, hd.Timestamp as startTimestamp, h2.PlaylistIndex as endPosition, hd2.Timestamp as endTimestamp FROM tblSpotifyPlaylistTrackListHistory2 AS h " +
                          $"INNER JOIN tblSpotifyPlaylistTrackListHistoryDates2 AS hd ON hd.playlistId = h.playlistId AND hd.date = h.date " +
                          $"INNER JOIN tblSpotifyTrack2 AS t ON h.trackId = t.trackId " +
                          $"INNER JOIN tblSpotifyPlaylistTrackListHistory2 AS h2 ON h2.playlistId = h.playlistId AND h2.trackId = h.trackId AND h2.date = @endDate " +
                          $"INNER JOIN tblSpotifyPlaylistTrackListHistoryDates2 AS hd2 ON hd2.playlistId = h2.playlistId AND hd2.date = h2.date " +
                          $"WHERE h.PlaylistId IN (@playlistIds) AND t.isrc = @isrc AND h.date = @startdate " +
                          $"GROUP BY h.playlistId";

                // @playlistIds is not a real parameter. It is replaced in the text by a quoted,
                // escaped list, because one bound parameter cannot expand into several IN values.
                // The other names stay as bound parameters.
                var cmd = new MySqlCommand(sql.Replace("@playlistIds", string.Join(",", playlistIds.Select(p => "'"+MySqlHelper.EscapeString(p)+"'"))), conn);
                cmd.Parameters.AddWithValue("@isrc", isrc);
                cmd.Parameters.AddWithValue("@startDate", startDate);
                cmd.Parameters.AddWithValue("@endDate", endDate);

                using (DbDataReader reader = await cmd.ExecuteReaderAsync())
                {
                    while (await reader.ReadAsync())
                    {
                        var playlistId = reader.GetString("playlistId");
                        // Only the id is selected, so the URI is rebuilt here. ISRC is copied from
                        // the argument because every row belongs to it.
                        var playlistUri = "spotify:playlist:" + playlistId;
                        var startPosition = reader.GetInt32("startPosition");
                        var startTimestamp = reader.GetUtcDateTime("startTimestamp");
                        var endPosition = reader.GetInt32("endPosition");
                        var endTimestamp = reader.GetUtcDateTime("endTimestamp");

                        results.Add(new TrackPositionChange
                        {
                            PlaylistUri = playlistUri,
                            StartPosition = startPosition,
                            StartTimestamp = startTimestamp,
                            EndPosition = endPosition,
                            EndTimestamp = endTimestamp,
                            ISRC = isrc
                        });
                    }
                }
            }
            return results;
        }

        /// <summary>
        /// Compares, for each ISRC and category, the playlists that held it on the start day
        /// against the playlists that hold it now. Added counts only current playlists that also
        /// had a snapshot on the start day, so a playlist with no snapshot that day adds to the end
        /// count but not to Added. For example, historic {P1, P2} and current {P2, P3 with a
        /// snapshot, P4 without one} give start 2, end 3, added 1 and removed 1.
        /// </summary>
        public async Task<IEnumerable<HistoricTrackChange>> GetHistoricPlaylistTrackChangeAsync(IEnumerable<string> isrcs, DateTime startDate)
        {
            var results = new List<HistoricTrackChange>();

            // Both tasks are started before either is awaited, so the two queries run at the same
            // time on separate connections.
            var currentTrackListTask = GetCurrentTrackListWorkingDataAsync(isrcs, startDate);
            var historicPlaylistsTask = GetHistoricPlaylistTrackWorkingDataAsync(isrcs, startDate);

            var currentTrackLists = await currentTrackListTask;
            var historicPlaylists = await historicPlaylistsTask;

            // calculate all differences between the playlist sets
            foreach (var isrc in historicPlaylists.Select(p => p.ISRC).Union(currentTrackLists.Select(t => t.ISRC)).Distinct())
            {
                var isrcHistoricPlaylists = historicPlaylists.Where(p => p.ISRC == isrc).ToList();
                var isrcCurrentPlaylists = currentTrackLists.Where(p => p.ISRC == isrc).ToList();
                foreach (var category in isrcHistoricPlaylists.Select(p => p.BuzzCategoryId).Union(currentTrackLists.Select(t => t.BuzzCategoryId)).Distinct())
                {
                    var historicCategoryPlaylists = isrcHistoricPlaylists.Where(p => p.BuzzCategoryId == category).ToList();
                    var currentCategoryPlaylists = isrcCurrentPlaylists.Where(p => p.BuzzCategoryId == category).ToList();

                    var playlistCountStart = historicCategoryPlaylists.Count;
                    var followersStart = historicCategoryPlaylists.Sum(p => p.Followers);

                    var playlistCountEnd = currentCategoryPlaylists.Count;
                    var followersEnd = currentCategoryPlaylists.Sum(p => p.Followers);

                    // Except works on playlist ids, so a playlist present on both sides is neither
                    // added nor removed, whatever its follower change.
                    var added = currentCategoryPlaylists.Where(p => p.HasHistoricPlaylistForStartdate).Select(p => p.PlaylistId).Except(historicCategoryPlaylists.Select(p => p.PlaylistId)).Count();
                    // Removed counts playlists that held the ISRC on the start day and are not in
                    // the current set. Because the current set is limited to categories 1, 5 and
                    // 7, its category must match as well.
                    var removed = historicCategoryPlaylists.Select(p => p.PlaylistId).Except(currentCategoryPlaylists.Select(p => p.PlaylistId)).Count();

                    results.Add(new HistoricTrackChange
                    {
                        ISRC = isrc,
                        BuzzCategoryId = category,
                        Added = added,
                        Removed = removed,
                        FollowersStart = followersStart,
                        FollowersEnd = followersEnd,
                        PlaylistCountEnd = playlistCountEnd,
                        PlaylistCountStart = playlistCountStart
                    });
                }
            }

            // Sorted by category id only. Order within a category follows the ISRC loop.
            return results.OrderBy(p => p.BuzzCategoryId).ToArray();
        }

        /// <summary>
        /// Reads, for one day, each ISRC and playlist pair from the history table, with the
        /// playlist's category and its followers on that same day. Removed and ignored playlists
        /// are left out.
        /// </summary>
        private static async Task<List<TempHistoricPlaylist>> GetHistoricPlaylistTrackWorkingDataAsync(IEnumerable<string> isrcs, DateTime date)
        {
            // Get all isrc -> playlistId -> followers for a given day, excluding ignored and removed playlists
            List<TempHistoricPlaylist> historicPlaylists;
            using (var conn = await DatabaseHandler.GetOpenReadOnlyConnectionAsync())
            {
                var historicCmd = new MySqlCommand($"SELECT r.isrc, p.PlaylistId, f.followers, p.buzzCategoryId FROM (" +
                                                   $"     SELECT t.isrc, h.PlaylistId" +
                                                   $"     FROM tblSpotifyPlaylistTrackListHistory2 AS h" +
                                                   $"     INNER JOIN tblSpotifyTrack2 AS t ON t.trackId = h.trackId" +
                                                   $"     WHERE t.ISRC IN ({string.Join(",", isrcs.Select(t => "'" + MySqlHelper.EscapeString(t) + "'"))}) AND h.date = @date" +
                                                   $"     GROUP BY t.isrc, h.playlistId) AS r" +
                                                   $" INNER JOIN tblSpotifyPlaylist AS p ON p.playlistId = r.playlistId" +
                                                   $" LEFT JOIN tblSpotifyPlaylistFollowerHistory AS f ON f.playlistId = p.playlistId AND f.date = @date" + 
                                                   $" LEFT JOIN tblPlaylistIgnoredPlaylist AS ip ON ip.playlistId=p.playlistUri AND ip.musicServiceId=@spotifyMusicServiceId" +
                                                   $" WHERE p.Removed = 0 AND ip.playlistId IS NULL" +
                                                   $" ORDER BY r.isrc, p.playlistId", conn);

                historicCmd.Parameters.AddWithValue("@date", date);
                historicCmd.Parameters.AddWithValue("@spotifyMusicServiceId", MusicService.Spotify);

                // The reader is not in a using block. It is closed explicitly once all rows are
                // read, before the connection is disposed.
                var historicReader = await historicCmd.ExecuteReaderAsync();
                historicPlaylists = new List<TempHistoricPlaylist>();
                while (await historicReader.ReadAsync())
                {
                    var isrc = historicReader.GetString("isrc");
                    var playlistId = historicReader.GetString("playlistId");
                    var buzzCategoryId = historicReader.GetInt32("BuzzCategoryId");
                    // A missing follower history row for that day gives 0 followers rather than an
                    // error.
                    var followers = historicReader.GetIntOrFallback("followers", 0);

                    historicPlaylists.Add(new TempHistoricPlaylist { ISRC = isrc, PlaylistId = playlistId, BuzzCategoryId = buzzCategoryId, Followers = followers});
                }
                historicReader.Close();
            }

            return historicPlaylists;
        }

        /// <summary>
        /// The category filter with the values 1, 5 and 7 applies only to this current-side set.
        /// The historic side has no such filter.
        /// </summary>
        private static async Task<List<TempPlaylistCurrentTrackList>> GetCurrentTrackListWorkingDataAsync(IEnumerable<string> isrcs, DateTime startDate)
        {
            // Get all isrc -> playlistId -> followers for all current playlists containing the track in buzz categories 1, 5 and 7, excluding ignored playlists,
            // and whether the playlist has a historic track list for the start date
            List<TempPlaylistCurrentTrackList> currentTrackLists;
            using (var conn = await DatabaseHandler.GetOpenReadOnlyConnectionAsync())
            {
                var currentCmd = new MySqlCommand($"SELECT r.isrc, r.PlaylistId, f.followers, p.buzzCategoryId, hd.date FROM (" +
                                                  $" SELECT t.isrc, tl.PlaylistId" +
                                                  $" FROM tblSpotifyPlaylistTrackList2 AS tl" +
                                                  $" INNER JOIN tblSpotifyTrack2 AS t ON t.trackId = tl.trackId" +
                                                  $" WHERE t.ISRC IN ({string.Join(",", isrcs.Select(t => "'" + MySqlHelper.EscapeString(t) + "'"))})" +
                                                  $" GROUP BY t.isrc, tl.playlistId) as r" +
                                                  $" INNER JOIN tblSpotifyPlaylist AS p ON r.playlistId = p.playlistId" +
                                                  $" LEFT JOIN tblSpotifyPlaylistFollowers AS f ON f.playlistId = p.playlistId" +
                                                  $" LEFT JOIN tblSpotifyPlaylistTrackListHistoryDates2 AS hd ON hd.playlistId = p.playlistId AND hd.date = @startDate" +
                                                  $" LEFT JOIN tblPlaylistIgnoredPlaylist AS ip ON ip.playlistId=p.playlistUri AND ip.musicServiceId=@spotifyMusicServiceId" +
                                                  $" WHERE p.Removed = 0 AND ip.playlistId IS NULL AND p.BuzzCategoryId IN (1, 5, 7)", conn);

                currentCmd.Parameters.AddWithValue("@startDate", startDate);
                currentCmd.Parameters.AddWithValue("@spotifyMusicServiceId", MusicService.Spotify);
                var reader = await currentCmd.ExecuteReaderAsync();

                currentTrackLists = new List<TempPlaylistCurrentTrackList>();

                while (await reader.ReadAsync())
                {
                    var isrc = reader.GetString("isrc");
                    var playlistId = reader.GetString("playlistId");
                    var buzzCategoryId = reader.GetInt32("BuzzCategoryId");
                    var followers = reader.GetIntOrFallback("followers", 0);
                    // A non-null date means the dates table has a snapshot for this playlist on
                    // the start day, and that is what lets the caller count the playlist as added.
                    var hasHistoricPlaylistForStartdate = !reader.IsDBNull("date");
                    

                    currentTrackLists.Add(new TempPlaylistCurrentTrackList { ISRC = isrc, PlaylistId = playlistId, BuzzCategoryId = buzzCategoryId, Followers = followers, HasHistoricPlaylistForStartdate = hasHistoricPlaylistForStartdate });
                }
                reader.Close();
            }

            return currentTrackLists;
        }

        /// <summary>
        /// Per ISRC, counts current playlists that either added the track after the start date, or
        /// have no usable earliestAdded value, meaning NULL or the MySQL zero datetime. UNION
        /// removes pairs found by both branches, and the outer GROUP BY counts per ISRC. For
        /// example, P1 added after the start, P2 with a NULL earliestAdded and P3 added before the
        /// start give 2.
        /// </summary>
        public async Task<Dictionary<string, int>> GetTotalPlaylistTrackChangeAsync(IEnumerable<string> isrcs, DateTime startDate)
        {
            var results = new Dictionary<string, int>();
            using (var conn = await DatabaseHandler.GetOpenReadOnlyConnectionAsync())
            {
                var cmd = new MySqlCommand($"SELECT h.isrc, COUNT(*) as playlistCount FROM ( SELECT t.isrc, tl.PlaylistId as playlistId" +
                                           $" FROM tblSpotifyPlaylistTrackList2 AS tl" +
                                           $" INNER JOIN tblSpotifyTrack2 AS t ON t.trackId = tl.trackId" +
                                           $" INNER JOIN tblSpotifyPlaylist as p ON tl.PlaylistId = p.playlistId" +
                                           $" LEFT JOIN tblPlaylistIgnoredPlaylist AS ip ON ip.playlistId=p.playlistUri AND ip.musicServiceId=@spotifyMusicServiceId" +
                                           $" WHERE p.removed = 0 AND ip.PlaylistId IS NULL AND t.ISRC IN ({string.Join(",", isrcs.Select(t => "'" + MySqlHelper.EscapeString(t) + "'"))}) AND(tl.earliestAdded > @startDate)" +
                                           $" GROUP BY t.isrc, tl.playlistId " +
                                           $" UNION" +
                                           $" SELECT t.isrc, tl.PlaylistId as playlistId" +
                                           $" FROM tblSpotifyPlaylistTrackList2 AS tl" +
                                           $" INNER JOIN tblSpotifyTrack2 AS t ON t.trackId = tl.trackId" +
                                           $" INNER JOIN tblSpotifyPlaylist AS p ON tl.PlaylistId = p.playlistId" +
                                           $" LEFT JOIN tblSpotifyPlaylistTrackListHistoryDates2 AS hdd ON hdd.playlistId = p.playlistId AND hdd.date = @startDate" +
                                           $" LEFT JOIN tblSpotifyPlaylistTrackListHistory2 AS hd ON hd.playlistId = hdd.playlistId AND hd.date = hdd.date AND hd.trackId = t.trackId" +
                                           $" LEFT JOIN tblPlaylistIgnoredPlaylist AS ip ON ip.playlistId=p.playlistUri AND ip.musicServiceId=@spotifyMusicServiceId" +
                                           $" WHERE p.removed = 0 AND ip.playlistId IS NULL AND t.ISRC IN ({string.Join(",", isrcs.Select(t => "'" + MySqlHelper.EscapeString(t) + "'"))}) AND (tl.earliestAdded IS NULL OR tl.earliestAdded = '0000-00-00 00:00:00')" +
                                           $" GROUP BY t.isrc, tl.playlistId) AS h GROUP BY h.isrc", conn);

                cmd.Parameters.AddWithValue("@startDate", startDate);
                cmd.Parameters.AddWithValue("@spotifyMusicServiceId", MusicService.Spotify);

                using (var reader = await cmd.ExecuteReaderAsync())
                {
                    while (await reader.ReadAsync())
                    {
                        var isrc = reader.GetString("isrc");
                        var playlistCount = reader.GetIntOrFallback("playlistCount", 0);

                        // The outer GROUP BY returns one row per ISRC, so Add never sees a
                        // repeated key. ISRCs without matches are simply absent from the
                        // dictionary.
                        results.Add(isrc, playlistCount);
                    }
                }
            }

            return results;
        }

        /// <summary>
        /// Returns the history table's PlaylistId values for every playlist that ever held the
        /// ISRC. A null or empty playlistUris list means no restriction. Otherwise its values are
        /// matched against that same PlaylistId column.
        /// </summary>
        public async Task<List<string>> GetAllPreviousPlaylistUrisAsync(string isrc, List<string> playlistUris = null)
        {
            List<string> playlistUrisWithTrack = new List<string>();

            using (var conn = await DatabaseHandler.GetOpenReadOnlyConnectionAsync())
            {
                string sql = $@"SELECT DISTINCT tlh.PlaylistId
                                FROM tblSpotifyPlaylistTrackListHistory2 tlh
                                INNER JOIN tblSpotifyTrack2 t ON t.TrackId = tlh.TrackId
                                WHERE t.ISRC = @isrc";

                if (playlistUris != null && playlistUris.Any())
                {
                    sql = $@"SELECT DISTINCT tlh.PlaylistId
                                FROM tblSpotifyPlaylistTrackListHistory2 tlh
                                INNER JOIN tblSpotifyTrack2 t ON t.TrackId = tlh.TrackId
                                WHERE t.ISRC = @isrc AND tlh.PlaylistId IN ("+string.Join(",", playlistUris.Select(p => "'"+ MySqlHelper.EscapeString(p)+"'"))+")";
                }

                var cmd = new MySqlCommand(sql, conn);
                cmd.Parameters.AddWithValue("@isrc", isrc);

                using (DbDataReader reader = await cmd.ExecuteReaderAsync())
                {
                    while (await reader.ReadAsync())
                    {
                        var playlistUri = reader.GetString(0);
                        playlistUrisWithTrack.Add(playlistUri);
                    }
                }
            }

            return playlistUrisWithTrack;
        }

        /// <summary>
        /// Lists the tracks that appear in the playlist's history but not in its current track
        /// list, newest departure first. SQL_CALC_FOUND_ROWS with FOUND_ROWS on the same connection
        /// gives the total before LIMIT. For example, page 3 with size 50 uses offset 100, and the
        /// total still counts every such track.
        /// </summary>
        public async Task<PaginatedContent<HistoricTracklistPreviousTrack>> GetPreviousTracksAsync(string playlistId, int limit, int offset)
        {
            var previousTracks = new List<HistoricTracklistPreviousTrack>();
            long totalCount;

            using (var conn = await DatabaseHandler.GetOpenReadOnlyConnectionAsync())
            {
                // Per track: first and last snapshot date, number of history rows, and the lowest
                // index, which is the best position. Indices 5, 2 and 7 on three days give
                // daysInPlaylist 3 and peakPosition 2. Sorting ties by trackId keeps page
                // boundaries stable, and the LIMIT takes the offset first.
                string sql = $"SELECT SQL_CALC_FOUND_ROWS 0 as playlistIndex, h.TrackId, t.Name as TrackName, " +
                             $"t.ISRC, alb.AlbumId, alb.Name as albumName, alb.upc, t.Popularity, t.Danceability, t.Energy, t.`Key`, t.Loudness, " +
                             $"t.Mode, t.Speechiness, t.Acousticness, t.Instrumentalness, t.Liveness, t.Valence, t.Tempo, h.earliestDate, h.latestDate, " +
                             $"h.daysInPlaylist, h.peakPosition " +
                             $"FROM " +
                             $"( " +
                             $"SELECT h.trackId, MIN(h.date) as earliestDate, Max(h.date) as latestDate, COUNT(h.date) as daysInPlaylist, MIN(h.playlistIndex) as peakPosition " + 
                             $"FROM tblSpotifyPlaylistTrackListHistory2 AS h " +
                             $"LEFT JOIN tblSpotifyPlaylist AS p ON p.playlistId = h.playlistId " +
                             $"LEFT JOIN tblSpotifyPlaylistTrackList2 AS tl ON tl.playlistId = p.playlistId AND h.trackId = tl.trackId " +
                             $"WHERE h.playlistId = @playlistId AND tl.trackId IS NULL " +
                             $"GROUP BY h.trackId ) as h " +
                             $"LEFT JOIN tblSpotifyTrack2 AS t ON h.trackid = t.trackId " +
                             $"LEFT JOIN tblSpotifyTrackAlbum talb ON t.TrackId = talb.TrackId " +
                             $"LEFT JOIN tblSpotifyAlbum alb ON talb.AlbumId = alb.AlbumId " +
                             $"ORDER BY h.latestDate DESC, h.trackId " +
                             $"LIMIT @offset, @limit";

                using (var cmd = new MySqlCommand(sql, conn))
                {
                    cmd.Parameters.AddWithValue("@playlistId", playlistId);
                    cmd.Parameters.AddWithValue("@limit", limit);
                    cmd.Parameters.AddWithValue("@offset", offset);

                    using (DbDataReader reader = await cmd.ExecuteReaderAsync())
                    {
                        while (await reader.ReadAsync())
                        {
                            var trackId = reader.GetString("trackId");
                            var earliestDate = reader.GetDateTime("earliestDate");
                            var latestDate = reader.GetDateTime("latestDate");
                            var daysInPlaylist = reader.GetInt32("daysInPlaylist");
                            var peakPosition = reader.GetInt32("peakPosition");
                            // Position is fixed at 0, matching the constant playlistIndex column
                            // in the SELECT. Popularity here comes from the track table, not from
                            // a snapshot.
                            var trackItem = BuildTracklistItem(0, reader);

                            var previousTrack = new HistoricTracklistPreviousTrack
                            {
                                Track = trackItem,
                                EarliestDate = earliestDate,
                                LatestDate = latestDate,
                                DaysInPlaylist = daysInPlaylist,
                                PeakPosition = peakPosition
                            };

                            previousTracks.Add(previousTrack);
                        }
                    }
                }

                // FOUND_ROWS must run right after the paged query on the same connection, because
                // it reports on that connection's last SQL_CALC_FOUND_ROWS statement.
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = @"Select FOUND_ROWS()";
                    totalCount = (long)await cmd.ExecuteScalarAsync();
                }

                var tracks = previousTracks.Select(a => a.Track).ToList();

                if (tracks.Any())
                {
                    // The return value is not needed: LoadArtistsAsync changes the same
                    // TracklistItem objects that previousTracks holds.
                    await LoadArtistsAsync(conn, tracks);
                }

            }

            return new PaginatedContent<HistoricTracklistPreviousTrack>
            {
                Items = previousTracks,
                Pagination = new Pagination
                {
                    Limit = limit,
                    Offset = offset,
                    Total = (int)totalCount,
                }
            };
        }

        /// <summary>
        /// For each snapshot day in the inclusive range, counts the history rows holding the ISRC
        /// and sums those playlists' followers on that day. For example, P1 with 200 followers and
        /// P2 with no follower row give a count of 2 and a followers total of 200. Date is taken
        /// from the dates table's timestamp.
        /// </summary>
        public async Task<List<TrackPlaylistDateSummary>> GetTrackPlaylistsOverTimeAsync(string isrc, DateTime startDate, DateTime endDate)
        {
            var trackPlaylistCount = new List<TrackPlaylistDateSummary>();
            using (var conn = await DatabaseHandler.GetOpenReadOnlyConnectionAsync())
            {
                var sql =  "SELECT h.date, d.timestamp, COUNT(*) as playlistCount, SUM(s.followers) as playlistFollowers " +
                           "FROM tblSpotifyPlaylistTrackListHistory2 AS h " +
                           "INNER JOIN tblSpotifyPlaylistTrackListHistoryDates2 AS d ON d.date = h.date AND d.playlistId = h.playlistId " +
                           "INNER JOIN tblSpotifyTrack2 AS t ON h.trackId = t.trackId  " +
                           "LEFT JOIN tblSpotifyPlaylistFollowerHistory AS s ON s.playlistId = h.playlistId AND s.date = h.date " +
                           "WHERE t.isrc = @isrc AND h.date BETWEEN @startDate AND @endDate " +
                           "GROUP BY h.date";

                var cmd = new MySqlCommand(sql, conn);
                cmd.Parameters.AddWithValue("@isrc", isrc);
                cmd.Parameters.AddWithValue("@startDate", startDate);
                cmd.Parameters.AddWithValue("@endDate", endDate);

                using (DbDataReader reader = await cmd.ExecuteReaderAsync())
                {
                    while (await reader.ReadAsync())
                    {
                        var timestamp = reader.GetUtcDateTime("timestamp");
                        var playlistCount = reader.GetInt32("playlistCount");
                        var playlistFollowers = reader.GetIntOrFallback("playlistFollowers", 0);

                        trackPlaylistCount.Add(
                            new TrackPlaylistDateSummary
                            {
                                Date = timestamp, PlaylistCount = playlistCount, PlaylistFollowers = playlistFollowers
                            });
                    }
                }
            }

            return trackPlaylistCount;
        }

        public async Task<Dictionary<string, DateTime>> GetEarliestAddedDateAsync(string playlistId, List<string> isrcs)
        {
            // Returns early before opening a connection, because the query needs at least one ISRC
            // for its IN list.
            if (!isrcs.Any())
            {
                return new Dictionary<string, DateTime>(StringComparer.InvariantCultureIgnoreCase);
            }

            var earliestAddedDate = new Dictionary<string, DateTime>();

            using (var conn = await DatabaseHandler.GetOpenReadOnlyConnectionAsync())
            {
                var inIsrc = string.Join(",", isrcs.Select(t => "'" + MySqlHelper.EscapeString(t) + "'"));
                // MIN over snapshot timestamps gives the first recorded snapshot in which each
                // ISRC was in this playlist. ISRCs never seen in it are absent from the result.
                var sql = $"SELECT t.isrc, Min(d.timestamp) as earliestTimestamp FROM tblSpotifyPlaylistTrackListHistory2 AS h " +
                          "INNER JOIN tblSpotifyPlaylistTrackListHistoryDates2 AS d ON d.date = h.date AND d.playlistId = h.playlistId " +
                          $"INNER JOIN tblSpotifyTrack2 AS t ON h.trackId = t.trackId WHERE h.playlistId = @playlistId AND t.isrc IN ({inIsrc}) " +
                          "GROUP BY t.isrc";

                using (var cmd = new MySqlCommand(sql, conn))
                {
                    cmd.Parameters.AddWithValue("@playlistId", playlistId);

                    using (DbDataReader reader = await cmd.ExecuteReaderAsync())
                    {
                        while (await reader.ReadAsync())
                        {
                            var isrc = reader.GetString("isrc");
                            var earliestDate = reader.GetUtcDateTime("earliestTimestamp");
                            
                            earliestAddedDate.Add(isrc, earliestDate);
                        }
                    }
                }
            }

            return earliestAddedDate;
        }

        public async Task<Dictionary<string, HistoricTrackPosition>> GetTrackPositionChangesByTrackAsync(string isrc, IEnumerable<string> playlistIds, DateTime oldestDateCutoff)
        {
            // Returns early before any SQL is built, because the query needs at least one id for
            // its IN list.
            if (!playlistIds.Any())
            {
                return new Dictionary<string, HistoricTrackPosition>();
            }

            int counter = 0;
            // Every group is flattened back into one id list inside the single task below, so all
            // playlists go into one query.
            int groupSize = playlistIds.Count() > 50 ? 50 : 1;
            var groupedPositions = playlistIds.GroupBy(x => counter++ / groupSize);

            var results = new ConcurrentDictionary<string, HistoricTrackPosition>();
            var tasks = new List<Task>();

            // The innermost query takes the track's current lowest index in each playlist. The
            // middle query finds the latest history day after the cutoff (exclusive) on which its
            // index differed from that. The outer query returns that day's index and timestamp.
            // For example, current index 3 with history (day 1: 5, day 2: 3, day 3: 3) gives
            // Position 5 at day 1. Playlists where the index never changed after the cutoff are
            // absent.
            string sql = @"SELECT h1.PlaylistId, h1.playlistIndex, hd.timestamp FROM tblSpotifyPlaylistTrackListHistory2 AS h1
                           INNER JOIN tblSpotifyPlaylist AS p ON p.playlistId = h1.playlistId
                           INNER JOIN (
                              SELECT hi.PlaylistId, Max(hi.date) as LatestDate
                              FROM tblSpotifyPlaylistTrackListHistory2 AS hi
                              INNER JOIN (
                               SELECT tl.playlistId, tl.trackId, Min(tl.playlistIndex) as playlistIndex
                               FROM tblSpotifyPlaylistTrackList2 AS tl
                               INNER JOIN tblSpotifyTrack2 AS t ON tl.trackId = t.trackId
                               WHERE tl.playlistId IN (@playlistIds) AND t.isrc = @isrc
                               GROUP BY tl.PlaylistId) As i ON hi.PlaylistId = i.playlistId AND hi.trackid = i.trackId
                              WHERE i.playlistIndex != hi.playlistIndex AND hi.date > '" + oldestDateCutoff.ToNeutralShortDateString() + @"' GROUP BY PlaylistId) As h2 ON p.playlistId = h2.playlistId AND h1.date = h2.LatestDate
                           INNER JOIN tblSpotifyPlaylistTrackListHistoryDates2 AS hd ON h1.playlistId = hd.playlistId AND h1.date = hd.date
                           INNER JOIN tblSpotifyTrack2 AS t ON h1.trackId = t.trackId WHERE t.isrc = @isrc " +
                           "GROUP BY h1.playlistId";

            tasks.Add( Task.Run(async () =>
            {
                using (var conn = await DatabaseHandler.GetOpenReadOnlyConnectionAsync())
                {
                    // Replaces the placeholder with the id list in the text, while @isrc stays a
                    // Dapper parameter filled from the anonymous object.
                    var query = sql.Replace("@playlistIds", (Maybe.ToCommaSeparated(groupedPositions.SelectMany(d => d).ToList())));

                    // Dapper maps each row into the value tuple by column order, so the SELECT
                    // must keep the order playlist id, index, timestamp.
                    foreach (var x in conn
                        .Query<(string PlaylistId, int PlaylistIndex, DateTime Timestamp)>(query, new { isrc })
                        .ToArray())
                    {
                        // SpecifyKind marks the stored timestamp as UTC without shifting it.
                        // TotalTracks is set to -1 because this query does not count tracks.
                        results.TryAdd(
                            x.PlaylistId,
                            new HistoricTrackPosition() { Position = x.PlaylistIndex, Date = DateTime.SpecifyKind(x.Timestamp, DateTimeKind.Utc), TotalTracks = -1 }
                        );
                    }
                }
            }));
            
            await tasks.EnsureAllSuccessAsync();
            
            return results.ToDictionary(x => x.Key, y => y.Value);
        }

        /// <summary>
        /// trackPositions maps each ISRC to its current index. For each ISRC the method finds the
        /// latest history day after the cutoff on which its index differed from that value, and
        /// returns that day's index and timestamp.
        /// </summary>
        public async Task<Dictionary<string, HistoricTrackPosition>> GetTrackPositionChangesByPlaylistByIdAsync(string playlistId, Dictionary<string, int> trackPositions, DateTime oldestDateCutoff)
        {
            if (!trackPositions.Any())
            {
                return new Dictionary<string, HistoricTrackPosition>();
            }

            int counter = 0;
            // Batches are 100 entries when there are more than 100, otherwise one entry each. For
            // example, 250 entries give batches of 100, 100 and 50, while 30 entries give 30
            // single-entry batches. The GroupBy is deferred, so counter advances once per entry
            // while the foreach below enumerates the groups.
            int groupSize = trackPositions.Count() > 100 ? 100 : 1;
            var groupedPositions = trackPositions.GroupBy(x => counter++ / groupSize);
            var tasks = new List<Task>();

            // The playlist id and cutoff are written into the text, and @trackPositionStatements
            // is a textual placeholder filled per batch. The inner query groups by track id, and
            // the outer query groups by ISRC.
            string sql = @"SELECT  t.isrc, hd.timestamp, h1.playlistIndex FROM tblSpotifyPlaylistTrackListHistory2 AS h1
                           INNER JOIN (
                              SELECT hi.TrackId, hi.playlistId, Max(hi.date) as latestDate
                              FROM tblSpotifyPlaylistTrackListHistory2 AS hi
                              INNER JOIN tblSpotifyTrack2 AS t ON hi.trackid = t.trackId
                              WHERE hi.playlistId = '"+MySqlHelper.EscapeString(playlistId) + @"' AND hi.date > '" + oldestDateCutoff.ToNeutralShortDateString() + @"' 
                              AND ( @trackPositionStatements ) 
                              GROUP BY hi.TrackId) AS ho ON h1.playlistId = ho.playlistId AND h1.date = ho.latestDate AND h1.trackid = ho.trackid
                           INNER JOIN tblSpotifyPlaylistTrackListHistoryDates2 As hd ON h1.playlistId = hd.playlistId AND h1.date = hd.date
                           INNER JOIN tblSpotifyTrack2 As t ON t.trackId = h1.trackId
                           GROUP BY t.isrc";


            // Batches run in parallel and write into one concurrent dictionary. TryAdd keeps the
            // first result that arrives for an ISRC.
            var results = new ConcurrentDictionary<string, HistoricTrackPosition>();
            foreach (var position in groupedPositions)
            {
                tasks.Add(Task.Run(async () =>
                {
                    // Each task opens its own connection synchronously inside Task.Run, so batches
                    // do not share a connection.
                    using (var conn = DatabaseHandler.GetOpenReadOnlyConnection())
                    {
                        // Each entry becomes a condition on one ISRC whose index differs from the
                        // given position, and the conditions are joined with OR. For example, {X:
                        // 2, Y: 7} gives (isrc X and index != 2) OR (isrc Y and index != 7).
                        var trackPositionStatements = position.Select(p => $" (t.isrc = '{MySqlHelper.EscapeString(p.Key)}' AND hi.playlistIndex != {p.Value} ) ");
                        var query = sql.Replace("@trackPositionStatements", string.Join(" OR ", trackPositionStatements));

                        // Rows come back as dynamic objects, so the property names must match the
                        // column names in the SELECT.
                        foreach (dynamic x in await conn.QueryAsync<dynamic>(query))
                        {
                            results.TryAdd(
                                (string)x.isrc,
                                new HistoricTrackPosition() { Position = (int)x.playlistIndex, Date = DateTime.SpecifyKind((DateTime)x.timestamp, DateTimeKind.Utc) }
                            );
                        }
                    }
                }));
            }
            await tasks.EnsureAllSuccessAsync();

            return results.ToDictionary(x => x.Key, y => y.Value);
        }

        /// <summary>
        /// Returns the ids of the playlists that have a snapshot recorded for exactly the given
        /// date.
        /// </summary>
        public async Task<List<string>> GetPlaylistWithHistoricTracklistsAsync(DateTime date)
        {
            var playlists = new List<string>();

            using (var conn = await DatabaseHandler.GetOpenReadOnlyConnectionAsync())
            {
                var sql = "SELECT PlaylistId FROM tblSpotifyPlaylistTrackListHistoryDates2 WHERE Date = @date";

                using (var cmd = new MySqlCommand(sql, conn))
                {
                    cmd.Parameters.AddWithValue("@date", date);

                    using (DbDataReader reader = await cmd.ExecuteReaderAsync())
                    {
                        while (await reader.ReadAsync())
                        {
                            var playlistId = reader.GetString(0);
                            playlists.Add(playlistId);
                        }
                    }
                }
            }

            return playlists;
        }

        /// <summary>
        /// Reads all stored history mode rows through the shared PetaPocoRepository instance rather
        /// than the connection handler used by the rest of the class.
        /// </summary>
        public List<SpotifyPlaylistTracklistHistoryMode> GetCustomTracklistHistoryModes()
        {
            return PetaPocoRepository.Instance.Fetch<SpotifyPlaylistTracklistHistoryMode>();
        }

        /// <summary>
        /// Writes the given mode through the repository's Upsert.
        /// </summary>
        public void SetCustomTracklistHistoryMode(SpotifyPlaylistTracklistHistoryMode spotifyPlaylistTracklistHistoryMode)
        {
            PetaPocoRepository.Instance.Upsert<SpotifyPlaylistTracklistHistoryMode>(spotifyPlaylistTracklistHistoryMode);
        }

        /// <summary>
        /// Lists every distinct snapshot date across all playlists, newest first.
        /// </summary>
        public async Task<List<DateTime>> GetHistoricDateListAsync()
        {
            var dates = new List<DateTime>();

            using (var conn = await DatabaseHandler.GetOpenReadOnlyConnectionAsync())
            {
                var cmd = new MySqlCommand("SELECT DISTINCT Date FROM tblSpotifyPlaylistTrackListHistoryDates2 ORDER BY Date DESC", conn);
                using (DbDataReader reader = await cmd.ExecuteReaderAsync())
                {
                    while (await reader.ReadAsync())
                    {
                        dates.Add(reader.GetDateTime(0));
                    }
                }
            }

            return dates;
        }

        /// <summary>
        /// Loads the whole snapshot and pages it in memory, with page 1 and size 50 as defaults.
        /// Page 2 skips 50 and takes 50. Page 0 gives a negative skip, which Skip treats as zero,
        /// so it returns the same items as page 1.
        /// </summary>
        public async Task<IEnumerable<TracklistItem>> GetHistoricTracklistAsync(HistoricPlaylistTracklistSearch search)
        {
            var pageSize = search.PageSize ?? 50;
            var tracklist = await GetHistoricTrackListAsync(search.PlaylistId, search.Date);
            return tracklist.Skip(((search.Page ?? 1) - 1) * pageSize).Take(pageSize);
        }

        /// <summary>
        /// Unlike GetHistoricTracklistAsync, paging happens in the database: the page number
        /// becomes the offset, for example page 3 with size 50 becomes offset 100.
        /// </summary>
        public async Task<PaginatedContent<HistoricTracklistPreviousTrack>> GetPlaylistsPreviousTracksAsync(HistoricPlaylistTracklistSearch search)
        {
            var pageSize = search.PageSize ?? 50;
            return await GetPreviousTracksAsync(search.PlaylistId, pageSize, ((search.Page ?? 1) - 1) * pageSize);
        }

        /// <summary>
        /// Resolves the track id to an ISRC, and an unresolved id gives an empty page. A Status of
        /// "previous", in any case, limits the list to playlists the track has left. A blank Region
        /// keeps every playlist, otherwise the country code must match regardless of case.
        /// </summary>
        public async Task<PaginatedContent<HistoricPlaylistsTrackSummary>> GetHistoricPlaylistsForTrackAsync(HistoricPlaylistTracklistSearch search)
        {
            var pageSize = search.PageSize ?? 50;
            var isrc = (await _spotifyPlaylistManager.GetIsrcFromTrackIdAsync(new[] { search.TrackId })).GetValueOrDefault(search.TrackId);
            var playlists = isrc == null
                ? new List<HistoricPlaylistsTrackSummary>()
                : await GetHistoricPlaylistsWithTrackSummaryAsync(isrc, string.Equals(search.Status, "previous", StringComparison.OrdinalIgnoreCase));
            return playlists
                .Where(p => string.IsNullOrWhiteSpace(search.Region) || string.Equals(p.SpotifyPlaylist.CountryCode, search.Region, StringComparison.OrdinalIgnoreCase))
                .Paginate(pageSize, ((search.Page ?? 1) - 1) * pageSize);
        }

        /// <summary>
        /// A default Date becomes null, which makes the query use each playlist's latest snapshot
        /// that held the track.
        /// </summary>
        public async Task<IEnumerable<TrackPlaylistSummary>> GetHistoricTrackPlaylistSummaryAsync(TrackPlaylistSummarySearch search)
        {
            return await GetPlaylistHistoricOnlySummaryByTrackIdAsync(search.TrackIds, search.Date == default(DateTime) ? (DateTime?)null : search.Date);
        }

        public async Task<HistoricTrackChanges> GetHistoricTrackChangesAsync(TrackPlaylistSummarySearch search)
        {
            // Several track ids can share one ISRC, so the values are made distinct. If no id
            // resolves, the result holds empty collections instead of running the ISRC queries.
            var isrcs = (await _spotifyPlaylistManager.GetIsrcFromTrackIdAsync(search.TrackIds)).Values.Distinct().ToList();
            if (!isrcs.Any())
            {
                return new HistoricTrackChanges { CurrentTrackChanges = new List<HistoricTrackChange>(), TotalPlaylistCountChange = new Dictionary<string, int>() };
            }

            // Both parts use search.Date as the start date. A null PlaylistOwnerCategoryId keeps
            // every category, otherwise only changes in that category are kept.
            return new HistoricTrackChanges
            {
                CurrentTrackChanges = (await GetHistoricPlaylistTrackChangeAsync(isrcs, search.Date))
                    .Where(c => search.PlaylistOwnerCategoryId == null || c.BuzzCategoryId == search.PlaylistOwnerCategoryId),
                TotalPlaylistCountChange = await GetTotalPlaylistTrackChangeAsync(isrcs, search.Date)
            };
        }

        public async Task<List<TrackPositionChange>> TrackPositionChangesAsync(HistoricPlaylistTracklistSearch search)
        {
            // Resolves the one track id to an ISRC, and an unresolved id gives an empty list.
            var isrc = (await _spotifyPlaylistManager.GetIsrcFromTrackIdAsync(new[] { search.TrackId })).GetValueOrDefault(search.TrackId);
            // Falls back to a one-item list holding PlaylistId when PlaylistIds is not given.
            var playlistIds = search.PlaylistIds ?? new List<string> { search.PlaylistId };
            return isrc == null
                ? new List<TrackPositionChange>()
                : await GetHistoricTrackPositionChangeAsync(isrc, playlistIds, search.CompareDate ?? DateTime.Today.AddDays(-30), search.EvalDate ?? DateTime.Today);
        }

        public async Task<List<PlaylistTrackListDistribution>> GetTracklistDistributionByPlaylistIdsAsync(HistoricPlaylistTracklistSearch search)
        {
            // Uses the same PlaylistIds or single PlaylistId fallback as
            // TrackPositionChangesAsync, and passes Region through.
            return await _spotifyPlaylistManager.GetTrackListKpiAsync(search.PlaylistIds ?? new List<string> { search.PlaylistId }, search.Region);
        }
    }
}
