/*
 * Reads and writes Apple Music chart data in MySQL: chart header rows in tblAppleMusicChart, their
 * ranked song, album, music video and playlist entries, per-storefront genre lists and a current
 * most-played snapshot. Reads use read-only connections, either through hand-written MySqlCommand
 * queries or through PetaPoco fetches on PetaPocoRepository.ReadOnlyInstance. Writes build
 * multi-row INSERT statements as literal text, passing names through SafeGetString. To store a
 * chart, a caller runs SaveChartAsync to get the new chart id and then passes that id to one of
 * the Save*ChartAsync entry methods on its own connection and transaction. The track summary
 * queries all look only at chart type 1 named 'most-played' with no genre, and match a track by
 * ISRC through tblAppleMusicSong rows keyed on song id plus storefront.
 */
using MySql.Data.MySqlClient;
using NLog;
using PetaPoco.Business;
using Sony.Norraro.AppleMusic.Curators;
using Sony.Norraro.AppleMusic.Data;
using Sony.Norraro.AppleMusic.Data.Internal;
using Sony.Norraro.AppleMusic.Models;
using Sony.Norraro.Database;
using Sony.Norraro.Utility.Extensions;
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;

namespace Sony.Norraro.AppleMusic
{
	public class AppleMusicChartManager
	{
		/// <summary>
		/// Shared logger named "ImportAppleMusicData"; in this class only SaveGenresAsync writes to
		/// it.
		/// </summary>
		private readonly Logger _logger;

		public AppleMusicChartManager()
		{
			_logger = LogManager.GetLogger("ImportAppleMusicData");
		}

		/// <summary>
		/// Returns one row per storefront for the given chart type and name, holding the date and
		/// timestamp of its newest genre-less chart and of the one before it. Because SQL equality
		/// never matches NULL, the default null chartName gives an empty list.
		/// </summary>
		public async Task<List<AvailableSongChartOverview>> GetAvailableChartsOverviewAsync(ChartType chartType, string chartName = null)
		{
			var availableCharts = new List<AvailableSongChartOverview>();

			using (var conn = await DatabaseHandler.GetOpenReadOnlyConnectionAsync())
			{
				// The inner query groups by storefront and takes the highest chart id as the
				// latest chart. The correlated subquery finds the largest lower id for the same
				// storefront, name and type with no genre. If there is no earlier chart that id is
				// NULL, so the LEFT JOIN on sc2 yields null previous columns.
				const string sql =
				@"SELECT c2.storefront, sc1.date as latestDate, sc1.timestamp as latestTimestamp, sc2.date as prevDate, sc2.timestamp as prevTimestamp FROM (" 
				+" SELECT c1.storefront, Max(c1.id) as maxChartId, " +
				"  (SELECT Max(c2.Id) FROM tblAppleMusicChart AS c2 WHERE c1.Storefront = c2.storefront AND c1.chartName = c2.chartName AND c1.chartType = c2.ChartType " +
				"				AND c2.genreId IS NULL " +
				"			AND c2.id < c1.id " +
				"   ) as secondMaxChartId" +
				" FROM tblAppleMusicChart AS c1" +
				" WHERE c1.chartType = @chartType AND c1.chartName = @chartName AND GenreId IS NULL" +
				" GROUP BY c1.storefront ) As c2" +
				" LEFT JOIN tblAppleMusicChart AS sc1 ON sc1.id = c2.maxChartId" +
				" LEFT JOIN tblAppleMusicChart AS sc2 ON sc2.id = c2.secondMaxChartId";

				using (var cmd = new MySqlCommand(sql, conn))
				{
					cmd.Parameters.AddWithValue("@chartType", chartType);
					cmd.Parameters.AddWithValue("@chartName", chartName);
					using (var reader = await cmd.ExecuteReaderAsync())
					{
						while (await reader.ReadAsync())
						{
							var availableChart = new AvailableSongChartOverview
							{
								Storefront = reader.GetString("storefront"),
								LatestDate = reader.GetDateTime("latestDate"),
								LatestTimestamp = reader.GetDateTime("latestTimestamp"),
								PreviousDate = reader.GetDateTimeOrDefault("prevDate"),
								PreviousTimestamp = reader.GetDateTimeOrDefault("prevTimestamp"),
							};
							availableCharts.Add(availableChart);
						}
					}
				}
			}

			return availableCharts;
		}

		/// <summary>
		/// For one ISRC, gives per storefront the date and position of the track on the earliest
		/// and on the latest genre-less most-played chart it appears on.
		/// </summary>
		internal async Task<List<TrackSummaryLatestAndEntryPosition>> GetEntryAndLatestPositionAsync(string isrc)
		{
			var positions = new List<TrackSummaryLatestAndEntryPosition>();

			using (var conn = await DatabaseHandler.GetOpenReadOnlyConnectionAsync())
			{
				#region SQL
				// The subquery takes the lowest and highest chart ids among the charts that
				// contain the track. The four joins then fetch each chart's date and the track's
				// position on it. Example: the track is on charts 10, 15 and 22 in one storefront,
				// so earliest comes from chart 10 and latest from chart 22. The outer GROUP BY
				// keeps one row per storefront.
				const string sql =
					"SELECT entryLatest.storefront, maxC.date as maxDate, maxE.Position as maxDatePosition, minC.date as minDate, minE.Position as minDatePosition FROM (" +
					"SELECT c.storefront, e.songId, Max(c.id) as maxChartId, Min(c.id) AS minChartId" +
					" FROM tblAppleMusicChart AS c" +
					" INNER JOIN tblAppleMusicChartSongEntry AS e ON c.id = e.chartId" +
					" INNER JOIN tblAppleMusicSong AS s ON s.Id = e.songId AND s.storefront = c.storefront" +
					" WHERE s.isrc = @isrc AND ChartType = 1 AND chartname = 'most-played' AND GenreId IS NULL" +
					" GROUP BY c.storefront, c.ChartType, c.ChartName, c.genreId) AS entryLatest" +
					" INNER JOIN tblAppleMusicChart as maxC ON maxC.id = entryLatest.maxChartId" +
					" INNER JOIN tblAppleMusicChartSongEntry AS maxE ON maxE.chartId = maxC.id AND maxE.SongId = entryLatest.songId" +
					" INNER JOIN tblAppleMusicChart as minC ON minC.id = entryLatest.minChartId" +
					" INNER JOIN tblAppleMusicChartSongEntry AS minE ON minE.chartId = minC.id AND minE.SongId = entryLatest.songId" +
					" GROUP BY entryLatest.storefront";
				#endregion

				using (var command = new MySqlCommand(sql, conn))
				{
					command.Parameters.AddWithValue("@isrc", isrc);

					using (var reader = await command.ExecuteReaderAsync())
					{
						while (await reader.ReadAsync())
						{
							var storefront = reader.GetString("storefront");
							var maxDate = reader.GetDateTime("maxDate");
							var maxDatePosition = reader.GetInt32("maxDatePosition");
							var minDate = reader.GetDateTime("minDate");
							var minDatePosition = reader.GetInt32("minDatePosition");

							positions.Add(new TrackSummaryLatestAndEntryPosition
							{
								Storefront = storefront,
								LatestDate = maxDate,
								LatestPosition = maxDatePosition,
								EarliestDate = minDate,
								EarliestPosition = minDatePosition
							});
						}
					}
				}
			}

			return positions;
		}

		/// <summary>
		/// For one ISRC, gives per storefront the best (numerically lowest) position reached on the
		/// genre-less most-played chart, plus the first and last chart dates on which the track
		/// held it.
		/// </summary>
		internal async Task<List<TrackSummaryPeakPosition>> GetPeakPositionsAsync(string isrc)
		{
			var peakPositions = new List<TrackSummaryPeakPosition>();

			using (var conn = await DatabaseHandler.GetOpenReadOnlyConnectionAsync())
			{
				#region SQL
				// Step one finds Min(Position) per storefront. Step two joins back to every
				// genre-less chart of that storefront, type and name where this ISRC sat at
				// exactly that position. Example: positions 5, 3 and 3 on days one, two and three
				// give a peak of 3, earliest day two and latest day three.
				const string sql =
					"SELECT ct.storefront, ct.PeakPosition, ct.genreId, Max(c.date) as latestPeakDate, Min(c.date) as earliestPeakDate FROM(" +
					" SELECT c.storefront, c.chartType, c.chartName, c.genreId, Min(e.Position) as peakPosition" +
					"  FROM tblAppleMusicChart AS c" +
					"  INNER JOIN tblAppleMusicChartSongEntry AS e ON c.id = e.chartId" +
					"  INNER JOIN tblAppleMusicSong AS s ON s.id = e.songId AND s.storefront = c.storefront" +
					"  WHERE s.isrc = @isrc" +
					"  AND ChartType = 1 AND chartname = 'most-played' AND GenreId IS NULL " +
					"  GROUP BY c.storefront) as ct" +
					" INNER JOIN tblAppleMusicChart as c ON c.storefront = ct.storefront AND c.chartType = ct.chartType AND c.chartName = ct.chartName AND c.genreId IS NULL" +
          " INNER JOIN tblAppleMusicChartSongEntry AS e ON e.chartId = c.id AND e.Position = ct.PeakPosition" +
          " INNER JOIN tblAppleMusicSong AS s ON s.id = e.songId AND s.storefront = c.storefront" +
          " WHERE s.isrc = @isrc"+
					" GROUP BY ct.storefront, ct.chartType, ct.chartName; ";
				#endregion

				using (var command = new MySqlCommand(sql, conn))
				{
					command.Parameters.AddWithValue("@isrc", isrc);

					using (var reader = await command.ExecuteReaderAsync())
					{
						while (await reader.ReadAsync())
						{
							var storefront = reader.GetString("storefront");
							var peakPosition = reader.GetInt32("peakPosition");
							var latestPeakDate = reader.GetDateTime("latestPeakDate");
							var earliestPeakDate = reader.GetDateTime("earliestPeakDate");

							peakPositions.Add(new TrackSummaryPeakPosition
							{
								Storefront = storefront,
								PeakPosition = peakPosition,
								LatestPeakDate = latestPeakDate,
								EarliestPeakDate = earliestPeakDate
							});
						}
					}
				}
			}

			return peakPositions;
		}

		/// <summary>
		/// PetaPoco's Fetch runs synchronously here, so the returned task has already finished when
		/// the method returns.
		/// </summary>
		public async Task<List<AppleMusicTrackChartSummary>> GetTrackChartSummaryAsync(string isrc)
		{
			return PetaPocoRepository.ReadOnlyInstance.Fetch<AppleMusicTrackChartSummary>("WHERE isrc = @0", isrc);
		}

		/// <summary>
		/// For one ISRC, gives per storefront the track's position on the newest genre-less
		/// most-played chart and on the chart just before it.
		/// </summary>
		internal async Task<List<TrackSummaryCurrentAndPreviousPosition>> GetCurrentAndPreviousPositionAsync(string isrc)
		{
			var positions = new List<TrackSummaryCurrentAndPreviousPosition>();

			using (var conn = await DatabaseHandler.GetOpenReadOnlyConnectionAsync())
			{
				#region SQL
				// The innermost query takes the highest chart id per storefront. The middle query
				// takes the highest id below it as the previous chart, so a storefront with a
				// single chart drops out. The WHERE clause requires the ISRC and a position on
				// both charts, which makes the LEFT JOINs behave like inner joins. A track missing
				// from either of the two charts therefore gives no row for that storefront.
				const string sql =
						"SELECT c2.storefront, sc1.date as currentDate, scs1.position as currentDatePosition, sc2.date as prevDate, scs2.position as prevDatePosition FROM (" +
						" SELECT c1.storefront, c2.maxChartId, Max(c1.id) as secondMaxChartId FROM tblAppleMusicChart AS c1" +
						" INNER JOIN(" +
						" SELECT storefront, Max(id) as maxChartId FROM tblAppleMusicChart " +
						"  WHERE charttype = 1 AND chartname = 'most-played' AND GenreId IS NULL " +
						"  GROUP BY storefront) AS c2 ON c2.storefront = c1.storefront" +
						" WHERE c1.id < c2.maxChartId AND c1.charttype = 1 AND c1.chartname = 'most-played' AND c1.GenreId IS NULL GROUP BY c1.storefront) as c2" +
						" LEFT JOIN tblAppleMusicChart AS sc1 ON sc1.id = c2.maxChartId" +
						" LEFT JOIN tblAppleMusicChartSongEntry AS scs1 ON scs1.chartId = sc1.id" +
						"		LEFT JOIN tblAppleMusicSong AS scsi1 ON scsi1.id = scs1.songid AND scsi1.storefront = sc1.storefront" +
						" LEFT JOIN tblAppleMusicChart AS sc2 ON sc2.id = c2.secondMaxChartId" +
						" LEFT JOIN tblAppleMusicChartSongEntry AS scs2 ON scs2.chartId = sc2.id" +
						"		LEFT JOIN tblAppleMusicSong AS scsi2 ON scsi2.id = scs2.songid AND scsi2.storefront = sc2.storefront " +
						" WHERE scsi1.isrc = @isrc AND scsi2.isrc = @isrc AND scs1.position IS NOT NULL AND scs2.position IS NOT NULL " +						
			          " GROUP BY c2.storefront";
#endregion

				using (var command = new MySqlCommand(sql, conn))
				{
					command.Parameters.AddWithValue("@isrc", isrc);

					using (var reader = await command.ExecuteReaderAsync())
					{
						while (await reader.ReadAsync())
						{
							var storefront = reader.GetString("storefront");
							var currentDate = reader.GetDateTimeOrDefault("currentDate");
							var currentDatePosition = reader.GetIntOrDefault("currentDatePosition");
							var prevDate = reader.GetDateTimeOrDefault("prevDate");
							var prevDatePosition = reader.GetIntOrDefault("prevDatePosition");

							positions.Add(new TrackSummaryCurrentAndPreviousPosition
							{
								Storefront = storefront,
								CurrentDate = currentDate,
								CurrentPosition = currentDatePosition,
								PreviousDate = prevDate,
								PreviousPosition = prevDatePosition
							});
						}
					}
				}
			}

			return positions;
		}

		/// <summary>
		/// Exact match on the Date column, so the caller must pass the date as stored by
		/// SaveChartAsync, which is the local date with no time part.
		/// </summary>
		public List<AppleMusicChart> GetCharts(DateTime today)
		{
			return PetaPocoRepository.ReadOnlyInstance.Fetch<AppleMusicChart>("WHERE date=@0",
				today);
		}

		/// <summary>
		/// PetaPoco fills the named parameters from the matching properties of chartsFilter. A null
		/// property turns its filter off. GenreIsNull equal to 0 allows any genre, and any other
		/// value keeps only charts with no genre.
		/// </summary>
		public List<AppleMusicChart> GetCharts(ChartsFilter chartsFilter)
		{
			return PetaPocoRepository.ReadOnlyInstance.Fetch<AppleMusicChart>(
				"WHERE (@Storefront IS NULL OR storefront=@Storefront) " +
				"AND (@ChartType IS NULL OR ChartType=@ChartType) " +
				"AND (@ChartName IS NULL OR ChartName=@ChartName) " +
				"AND (@Date IS NULL OR Date=@Date) " +
				"AND (@GenreId IS NULL OR GenreId=@GenreId) " +
				"AND (@GenreIsNull=0 OR GenreId IS NULL)",
				chartsFilter);
		}

		public AppleMusicChart GetChart(int id)
		{
			return PetaPocoRepository.ReadOnlyInstance.SingleOrDefault<AppleMusicChart>(id);
		}

		public List<AppleMusicChartMusicVideoEntry> GetMusicVideoChartEntries(int id)
		{
			return PetaPocoRepository.ReadOnlyInstance.Fetch<AppleMusicChartMusicVideoEntry>(
				"WHERE ChartId = @0", id);
		}

		public List<AppleMusicChartAlbumEntry> GetAlbumChartEntries(int id)
		{
			return PetaPocoRepository.ReadOnlyInstance.Fetch<AppleMusicChartAlbumEntry>(
				"WHERE ChartId = @0", id);
		}

		/// <summary>
		/// Each entry is joined to its chart's storefront to pick up the song's ISRC. The LEFT JOIN
		/// keeps entries whose song has no tblAppleMusicSong row yet, and their isrc is null.
		/// </summary>
		public List<AppleMusicChartSongEntry> GetSongChartEntries(int id)
		{
			return PetaPocoRepository.ReadOnlyInstance.Fetch<AppleMusicChartSongEntry>(
				"SELECT se.*, s.isrc FROM tblAppleMusicChartSongEntry AS se " +
			  "INNER JOIN tblAppleMusicChart AS c ON se.chartId = c.id	" +
			  "LEFT JOIN tblAppleMusicSong AS s ON se.songId = s.id AND c.storefront = s.storefront	" +
				"WHERE ChartId = @0", id);
		}

		/// <summary>
		/// Appends one row per song under chartId, with Position taken from the index that
		/// ItemIndex pairs with each item. Ids are written unquoted and names are escaped and
		/// quoted. With an empty list the statement ends at VALUES and the database rejects it. The
		/// command runs inside the caller's transaction, so the caller commits or rolls back.
		/// </summary>
		public async Task SaveSongChartAsync(MySqlConnection conn, MySqlTransaction tran, long chartId, List<ChartSongData> songs)
		{
			var sqlVals = string.Join(",", songs.ItemIndex().Select(p =>
				 string.Format("({0}, {1}, {2},'{3}','{4}' )",
											chartId,
											p.Index,
											p.Item.id,
											SafeGetString(p.Item.attributes?.artistName),
											SafeGetString(p.Item.attributes?.name)
											)));

			var sql = "INSERT INTO tblAppleMusicChartSongEntry (ChartId, Position, SongId, ArtistName, name) VALUES " + sqlVals;

			using (var cmd = new MySqlCommand(sql, conn, tran))
			{
				await cmd.ExecuteNonQueryAsync();
			}
		}

		/// <summary>
		/// Same row layout as SaveSongChartAsync, written to the music video entry table with
		/// MusicVideoId.
		/// </summary>
		public async Task SaveMusicVideoChartAsync(MySqlConnection conn, MySqlTransaction tran, long chartId, List<ChartMusicVideoData> musicVideos)
		{
			var sqlVals = string.Join(",", musicVideos.ItemIndex().Select(p =>
				 string.Format("({0}, {1}, {2},'{3}','{4}' )",
											chartId,
											p.Index,
											p.Item.id,
											SafeGetString(p.Item.attributes?.artistName),
											SafeGetString(p.Item.attributes?.name)
											)));

			var sql = "INSERT INTO tblAppleMusicChartMusicVideoEntry (ChartId, Position, MusicVideoId, ArtistName, name) VALUES " + sqlVals;

			using (var cmd = new MySqlCommand(sql, conn, tran))
			{
				await cmd.ExecuteNonQueryAsync();
			}
		}

		/// <summary>
		/// Same row layout as SaveSongChartAsync, written to the album entry table with AlbumId.
		/// </summary>
		public async Task SaveAlbumChartAsync(MySqlConnection conn, MySqlTransaction tran, long chartId, List<ChartAlbumData> albums)
		{
			var sqlVals = string.Join(",", albums.ItemIndex().Select(p =>
				 string.Format("({0}, {1}, {2},'{3}','{4}' )",
											chartId,
											p.Index,
											p.Item.id,
											SafeGetString(p.Item.attributes?.artistName),
											SafeGetString(p.Item.attributes?.name)
											)));

			var sql = "INSERT INTO tblAppleMusicChartAlbumEntry (ChartId, Position, AlbumId, ArtistName, name) VALUES " + sqlVals;

			using (var cmd = new MySqlCommand(sql, conn, tran))
			{
				await cmd.ExecuteNonQueryAsync();
			}
		}

		/// <summary>
		/// Playlist ids are strings, so unlike the other entry savers they are escaped and quoted.
		/// The same storefront value is repeated on every row.
		/// </summary>
		public async Task SavePlaylistChartAsync(MySqlConnection conn, MySqlTransaction tran, long chartId, List<ChartPlaylistData> albums, string storefront)
		{
			var sqlVals = string.Join(",", albums.ItemIndex().Select(p =>
				 string.Format("({0}, {1}, '{2}','{3}' )",
											chartId,
											p.Index,
											SafeGetString(p.Item.id), 
											SafeGetString(storefront)
											)));

			var sql = "INSERT INTO tblAppleMusicChartPlaylistMostPlayed (ChartId, Position, PlaylistId, Storefront) VALUES " + sqlVals;

			using (var cmd = new MySqlCommand(sql, conn, tran))
			{
				await cmd.ExecuteNonQueryAsync();
			}
		}
		
		/// <summary>
		/// Turns null into an empty string and escapes everything else with
		/// MySqlHelper.EscapeString, so a value such as O'Brien can sit inside single quotes in the
		/// built SQL.
		/// </summary>
		private static string SafeGetString(string p)
		{
			return p == null ? string.Empty : MySqlHelper.EscapeString(p);
		}

		public List<AppleMusicCurator> GetCuratorByName(string curatorName)
		{
			return PetaPocoRepository.ReadOnlyInstance.Fetch<AppleMusicCurator>("WHERE Name = @0", curatorName);
		}

		public async Task<long> SaveChartAsync(MySqlConnection conn, string storefront, long? genreId, ChartType chartType, string chartName)
		{
			long chartId;
			var sql = "INSERT INTO tblAppleMusicChart (StoreFront, ChartType, ChartName, GenreId, Date, Timestamp) VALUES (@storefront, @chartType, @chartName, @genreId, @date, @timestamp)";

			using (var cmd = new MySqlCommand(sql, conn))
			{
				cmd.Parameters.AddWithValue("@storefront", storefront);
				cmd.Parameters.AddWithValue("@ChartType", chartType);
				cmd.Parameters.AddWithValue("@chartName", chartName);
				cmd.Parameters.AddWithValue("@genreId", genreId);
				cmd.Parameters.AddWithValue("@date", DateTime.Today);
				cmd.Parameters.AddWithValue("@timestamp", DateTime.UtcNow);
				await cmd.ExecuteNonQueryAsync();
				chartId = cmd.LastInsertedId;
			}

			return chartId;
		}

		/// <summary>
		/// Replaces a storefront's whole genre list: the delete and the insert share one
		/// transaction, so readers see either the old list or the new one.
		/// </summary>
		public async Task SaveGenresAsync(string storefront, List<GenreData> chartGenres)
		{
			using (var conn = await DatabaseHandler.GetOpenConnectionAsync())
			{
				using (var tran = await conn.BeginTransactionAsync())
				{
					var deleteSql = "DELETE FROM tblAppleMusicGenre WHERE Storefront=@storefront";

					var sqlVals = string.Join(",", chartGenres.Select(p => string.Format("('{0}',{1},'{2}')", SafeGetString(storefront), p.id, SafeGetString(p.attributes?.name))));

					var sql = "INSERT INTO tblAppleMusicGenre (Storefront, GenreId, Name) VALUES " + sqlVals;

					try
					{
						using (var cmd = new MySqlCommand(deleteSql, conn, tran))
						{
							cmd.Parameters.AddWithValue("@storefront", storefront);
							await cmd.ExecuteNonQueryAsync();
						}

						using (var cmd = new MySqlCommand(sql, conn, tran))
						{
							await cmd.ExecuteNonQueryAsync();
						}

						tran.Commit();
					}
					catch (Exception ex)
					{
						var msg = "Error in Saving Genre delete query " + deleteSql + ", insert sql: " + sql;
						this._logger.Error(ex, msg);
					}
				}
			}
		}

		/// <summary>
		/// Replaces a storefront's current most-played snapshot in one transaction. There is no
		/// catch here, so a failure reaches the caller and the uncommitted delete is rolled back on
		/// dispose.
		/// </summary>
		public async Task SaveCurrentMostPlayedSongChartAsync(string storefront, DateTime date, List<ChartSongData> songs)
		{
			using (var conn = await DatabaseHandler.GetOpenConnectionAsync())
			{
				using (var tran = await conn.BeginTransactionAsync())
				{
					var deleteSql = "DELETE FROM tblAppleMusicChartSongMostPlayed WHERE Storefront=@storefront";

					using (var cmd = new MySqlCommand(deleteSql, conn, tran))
					{
						cmd.Parameters.AddWithValue("@storefront", storefront);
						await cmd.ExecuteNonQueryAsync();
					}

					// A fixed culture keeps the written Date text the same whatever culture the
					// process runs under. The sv-SE short date pattern is year-month-day.
					var defaultCulture = CultureInfo.GetCultureInfo("sv-SE");

					var sqlVals = string.Join(",", songs.ItemIndex().Select(p => string.Format("('{0}', {1}, {2}, '{3}','{4}', '{5}')", SafeGetString(storefront), p.Index, p.Item.id, SafeGetString(p.Item.attributes?.artistName), SafeGetString(p.Item.attributes?.name), date.ToString("d", defaultCulture))));										  

					var sql = "INSERT INTO tblAppleMusicChartSongMostPlayed (Storefront, Position, SongId, ArtistName, Name, Date) VALUES " + sqlVals;

					using (var cmd = new MySqlCommand(sql, conn, tran))
					{
						await cmd.ExecuteNonQueryAsync();
					}

					tran.Commit();
				}
			}
		}

		/// <summary>
		/// A null storefront makes the first test true for every row, so all storefronts are
		/// returned.
		/// </summary>
		public List<AppleMusicChartGenre> GetChartGenres(string storefront)
		{
			const string sql = "WHERE @0 IS NULL OR storefront=@0";

			return PetaPocoRepository.ReadOnlyInstance.Fetch<AppleMusicChartGenre>(sql, storefront);
		}

		public List<AppleMusicChartSongMostPlayedSongEntry> GetMostPlayedSongChartEntries(string storefront)
		{
			const string sql = "WHERE @0 IS NULL OR storefront=@0";

			return PetaPocoRepository.ReadOnlyInstance.Fetch<AppleMusicChartSongMostPlayedSongEntry>(sql, storefront);
		}

		/// <summary>
		/// Finds songs on any chart of the given date that have no tblAppleMusicSong row for that
		/// chart's storefront, grouped by storefront.
		/// </summary>
		public async Task<Dictionary<string, List<long>>> GetSongIdsWithoutInformationByStorefrontAsync(DateTime chartDate)
		{
			#region SQL
			// DISTINCT removes the same song appearing on several charts of one storefront. The
			// outer LEFT JOIN with s.id IS NULL keeps only the pairs that have no song row.
			const string sql = "SELECT cs.songId, cs.storefront FROM (" +
				" SELECT DISTINCT cs.SongId, c.Storefront" +
				"  FROM tblAppleMusicChartSongEntry AS cs " +
				"  LEFT JOIN tblAppleMusicChart AS c ON cs.chartId = c.id" +
				"  WHERE c.date = @date) As cs LEFT JOIN tblAppleMusicSong AS s ON s.Id = cs.SongId AND s.storefront = cs.storefront WHERE s.id IS NULL";
			#endregion

			var songIdsByStorefront = new Dictionary<string, List<long>>();

			using (var conn = await DatabaseHandler.GetOpenReadOnlyConnectionAsync())
			{
				using (var cmd = new MySqlCommand(sql, conn))
				{
					cmd.Parameters.AddWithValue("@date", chartDate);
					using (var reader = await cmd.ExecuteReaderAsync())
					{
						while (await reader.ReadAsync())
						{
							var songId = reader.GetInt64(0);

							var storefront = reader.GetString(1);
							// Rows with a blank storefront are skipped. The rest are keyed in
							// lower case, so storefronts that differ only in case share one list.
							if (!string.IsNullOrWhiteSpace(storefront))
							{
								storefront = storefront.ToLowerInvariant();

								if (!songIdsByStorefront.ContainsKey(storefront))
								{
									songIdsByStorefront.Add(storefront, new List<long>());
								}

								songIdsByStorefront[storefront].Add(songId);
							}
						}
					}
				}
			}

			return songIdsByStorefront;
		}

		/// <summary>
		/// With a null genre id only genre-less charts match, since GenreId = NULL is never true.
		/// With a value, only that genre matches.
		/// </summary>
		public AppleMusicChart GetChart(string chartStorefront, ChartType chartChartType, string chartChartname, int? chartGenreId, DateTime chartDate)
		{
			return PetaPocoRepository.ReadOnlyInstance.SingleOrDefaultWithSql<AppleMusicChart>(
				"WHERE storefront=@Storefront " +
				"AND ChartType=@ChartType " +
				"AND ChartName=@ChartName " +
				"AND ((@GenreId IS NULL AND GenreId IS NULL) OR GenreId = @GenreId) " +
				"AND Date=@Date ",
				new
				{
					Storefront = chartStorefront,
					ChartType = chartChartType,
					ChartName = chartChartname,
					GenreId = chartGenreId,
					Date = chartDate
				});
		}

		public async Task<DateTime?> GetLatestChartDateAsync()
		{
			DateTime? latestDate = null; 
			using (var conn = await DatabaseHandler.GetOpenReadOnlyConnectionAsync())
			{
				var sql = "SELECT Max(Date) as latestDate FROM tblAppleMusicChart;";

				using (var cmd = new MySqlCommand(sql, conn))
				{
					using (var reader = await cmd.ExecuteReaderAsync())
					{
						// Max over an empty table still returns one row, with NULL, which
						// GetDateTimeOrDefault handles.
						if (await reader.ReadAsync())
						{
							 latestDate = reader.GetDateTimeOrDefault("latestDate");
						}
					}
				}
			}
			return latestDate;
		}

		/// <summary>
		/// Loads every row of the playlist mapping table with no filter, in the order the database
		/// returns them.
		/// </summary>
		public async Task<List<ChartPlaylistMapping>> GetChartPlaylistIdsPerStorefrontAsync()
		{
			var playlistPerStorefront = new List<ChartPlaylistMapping>();
			using (var conn = await DatabaseHandler.GetOpenReadOnlyConnectionAsync())
			{
				var sql = "SELECT DisplayStorefront, PlaylistId, TracklistStorefront FROM tblAppleMusicChartsPlaylistMapping";

				using (var cmd = new MySqlCommand(sql, conn))
				{
					using (var reader = await cmd.ExecuteReaderAsync())
					{
						while (await reader.ReadAsync())
						{
							playlistPerStorefront.Add
								(new ChartPlaylistMapping()
								{
									DisplayStorefront = reader.GetString("DisplayStorefront"),
									PlaylistId = reader.GetString("PlaylistId"),
									TracklistStorefront = reader.GetString("TracklistStorefront")
								});
						}
					}
				}
			}
			return playlistPerStorefront;
		}
	}
}
