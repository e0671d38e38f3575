/*
 * Refreshes an admin search index with Spotify and Apple Music playlists. Each service's current
 * playlists are pushed in batches of 1000, and then the playlists marked removed or ignored in the
 * database are taken out. Apple Music items are enriched with 56-day stream totals and curator
 * data from Buzz users. Spotify items come from a single MySQL query. Spotify always runs before
 * Apple Music. A failing batch is logged and skipped, but any other exception ends the run in
 * ExecuteAsync. A table-mapped entry class for artist monthly-listener logs sits alongside.
 */
using MoreLinq;
using MySql.Data.MySqlClient;
using NLog;
using PetaPoco;
using Sony.Norraro.AdminSearch;
using Sony.Norraro.AdminSearch.Models;
using Sony.Norraro.AppleMusic;
using Sony.Norraro.AppleMusic.Data;
using Sony.Norraro.AppleMusic.Data.Streams;
using Sony.Norraro.AppleMusic.Playlists;
using Sony.Norraro.Buzz;
using Sony.Norraro.Contracts.Definitions;
using Sony.Norraro.Contracts.Entities;
using Sony.Norraro.Contracts.Entities.Buzz;
using Sony.Norraro.Database;
using Sony.Norraro.ErrorLogging;
using Sony.Norraro.Utility.Extensions;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Threading.Tasks;

namespace Sony.Norraro.Tasks.Tasks.Spotify
{
	/// <summary>
	/// Scheduled task that syncs the search index from the database and the Apple Music managers;
	/// it holds no state between runs beyond its injected managers.
	/// </summary>
	public class AdminSearchIndexTask : IScheduledTask
	{
		/// <summary>
		/// Writes to and removes from the search index; also creates the index and mapping at the
		/// start of each run.
		/// </summary>
		private readonly AdminSearchManager _adminSearchManager;
		/// <summary>
		/// Source of the Apple Music playlist list that gets indexed.
		/// </summary>
		private readonly AppleMusicPlaylistManager _appleMusicPlaylistManager;
		/// <summary>
		/// Supplies per-playlist stream summaries, queried here with the "global" scope.
		/// </summary>
		private readonly AppleMusicStreamsManager _appleMusicStreamsManager;
		/// <summary>
		/// Provides Buzz users, which become the curator, category and country of Apple Music
		/// items.
		/// </summary>
		private readonly BuzzAccountManager _buzzAccountManager;
		private readonly Logger _logger;

		public AdminSearchIndexTask(
			AdminSearchManager adminSearchManager,
			AppleMusicPlaylistManager appleMusicPlaylistManager, 
			AppleMusicStreamsManager appleMusicStreamsManager,
			BuzzAccountManager buzzAccountManager)
		{
			_adminSearchManager = adminSearchManager;
            _appleMusicPlaylistManager = appleMusicPlaylistManager;
            _appleMusicStreamsManager = appleMusicStreamsManager;
			_buzzAccountManager = buzzAccountManager;
			// All task logging goes through this named logger, apart from the stream-fetch
			// failures, which go to the console.
			_logger = LogManager.GetLogger("AdminSearchIndexTaskLogger");
		}

		/// <summary>
		/// Runs setup, then Spotify, then Apple Music, one after another; returns null whether it
		/// succeeds or fails, so no task log is produced here.
		/// </summary>
		public async Task<ScheduledTaskLog> ExecuteAsync(Guid scheduledTaskLogId)
		{
			try
			{
				// Must come first so the index and mapping exist before any batch is written; if
				// it throws, neither service is indexed.
				await _adminSearchManager.SetupIndexAndMappingAsync();

				_logger.Debug("Begin IndexPlaylistsAsync");
				await IndexSpotifyPlaylistsAsync();
				await IndexAppleMusicPlaylistsAsync();
				_logger.Debug("Done with IndexPlaylistsAsync");
			}
			catch (Exception ex)
			{
				// Errors outside the per-batch try blocks land here, so a failure in Spotify
				// indexing also skips Apple Music entirely.
				ErrorLoggingManager.Instance.LogError(ex);
				_logger.Error(ex, "Indexing playlists task failed :( {0}", ex);
			}

			return null;
		}

		/// <summary>
		/// Loads all Apple Music playlists, gathers their stream summaries, builds index items,
		/// indexes them, then removes removed or ignored ones.
		/// </summary>
		private async Task IndexAppleMusicPlaylistsAsync()
		{
			var paginatedPlaylist = await _appleMusicPlaylistManager.GetPlaylistsAsync();
			var allPlaylists = paginatedPlaylist.Items;
			// Concurrent bag so the batch callback can add summaries safely even if ForEachAsync
			// runs callbacks in parallel.
			var allGlobalPlaylistStreams = new ConcurrentBag<AppleMusicContainerStreamSummary>();
			// Playlist ids are grouped 100 at a time for the streams query; for example, 250
			// playlists give batches of 100, 100 and 50.
			var batches = allPlaylists.Select(p => p.Id).ToList().Batch(100).ToList();
			await batches.ItemIndex().ForEachAsync(1, async playlistIdBatch =>
			{
				_logger.Debug($"Getting streams for batch {playlistIdBatch.Index} of {batches.Count}");
				try
				{
					// If a batch throws, its summaries are simply absent, and those playlists are
					// later indexed with Streams56Days of 0.
					_appleMusicStreamsManager
						.GetAppleMusicContainerStreamsSummaries(playlistIdBatch.Item.ToList(), "global")
						.ForEach(p => allGlobalPlaylistStreams.Add(p));
				}
				catch (Exception e)
				{
					Console.WriteLine(e);
				}
			});

			// Keyed by ContainerId so a playlist id finds its summary; ToDictionary throws if two
			// summaries share a ContainerId.
			var playlistStreamsDic = allGlobalPlaylistStreams.ToDictionary(k => k.ContainerId, v => v);

			// Keyed by Username; ToDictionary throws on duplicate usernames, and that exception
			// reaches ExecuteAsync.
			var buzzUserDic = (await _buzzAccountManager.GetBuzzUsersAsync(MusicService.AppleMusic))
				.ToDictionary(k => k.Username, v => v);

			_logger.Debug($"Found {allPlaylists.Count} playlists to index.");
			var addPlaylists = allPlaylists.Select(p => BuildAppleMusicPlaylistIndexItem(p, buzzUserDic, playlistStreamsDic));
			var addBatches = addPlaylists.Batch(1000).ToList();
			await addBatches.ItemIndex().ForEachAsync(1, async batchItem =>
			{
				try
				{
					_logger.Debug($"Begin indexing batch {batchItem.Index} of {addBatches.Count}.");
					var playlists = batchItem.Item.ToList();

					await _adminSearchManager.IndexAppleMusicPlaylistsAsync(playlists);

					_logger.Debug($"Done indexing batch {batchItem.Index} of {addBatches.Count}.");
				}
				catch (Exception ex)
				{
					_logger.Error(ex, $"Error for {batchItem.Index} of {addBatches.Count}. Continuing anyway.");
				}
			});

			// AppleMusic doesn't have a way to see if a playlist is no longer available, so we can only rely on our own data here.
			var removePlaylists = await GetAllAppleMusicPlaylistsToRemoveAsync() ;
			var removeBatches = removePlaylists.Batch(1000).ToList();
			await removeBatches.ItemIndex().ForEachAsync(1, async batchItem =>
			{
				try
				{
					_logger.Debug(string.Format("Begin remove indexing batch {0} of {1}.", batchItem.Index, removeBatches.Count));
					var playlists = batchItem.Item.ToList();

					await _adminSearchManager.RemoveAppleMusicPlaylistsFromIndexAsync(playlists);

					_logger.Debug($"Done remove indexing batch {batchItem.Index} of {removeBatches.Count}.");
				}
				catch (Exception ex)
				{
					_logger.Error(ex, $"Error for remove batch {batchItem.Index} of {removeBatches.Count}. Continuing anyway.");
				}
			});
		}

		/// <summary>
		/// Maps one Apple Music playlist to an index item, filling curator fields from the matching
		/// Buzz user and streams from its summary.
		/// </summary>
		private static AppleMusicPlaylistIndexItem BuildAppleMusicPlaylistIndexItem(AppleMusicPlaylist playlist, Dictionary<string, BuzzUser> buzzUserDic, Dictionary<string, AppleMusicContainerStreamSummary> playlistStreamsDic)
		{
			// The curator id is turned into a string to match a Buzz username, so curator 123
			// looks up "123"; a missing id or a missing user leaves buzzUser null.
			var buzzUser = playlist.CuratorId.HasValue ? buzzUserDic.GetValueOrDefault(playlist.CuratorId.ToString()) : null;
			var playlistStreams = playlistStreamsDic.GetValueOrDefault(playlist.Id);
			// With no Buzz user, CountryCode falls back to "us" and the category and curator stay
			// null; with no stream summary, Streams56Days is 0.
			return new AppleMusicPlaylistIndexItem
			{
				PlaylistId = playlist.Id,
				Name = playlist.Name,
				ArtworkUrl = playlist.Artwork,
				BuzzCategoryId = buzzUser?.BuzzCategoryId,
				Curator = buzzUser?.DisplayName,
				UpdateDate = playlist.LatestUpdate,
				CountryCode = buzzUser?.CountryCode ?? "us",
				Streams56Days = playlistStreams?.Streams56Days ?? 0
			};
		}

		/// <summary>
		/// Same add-then-remove flow as Apple Music, but every item comes straight from the
		/// database query with no extra lookups.
		/// </summary>
		private async Task IndexSpotifyPlaylistsAsync()
		{
			var allPlaylists = await GetAllSpotifyPlaylistItemsAsync();
			_logger.Debug($"Found {allPlaylists.Count} playlists to index.");
			var addBatches = allPlaylists.Batch(1000).ToList();
			await addBatches.ItemIndex().ForEachAsync(1, async batchItem =>
			{
				try
				{
					_logger.Debug($"Begin indexing batch {batchItem.Index} of {addBatches.Count}.");
					var playlists = batchItem.Item.ToList();

					await _adminSearchManager.IndexSpotifyPlaylistsAsync(playlists);

					_logger.Debug($"Done indexing batch {batchItem.Index} of {addBatches.Count}.");
				}
				catch (Exception ex)
				{
					_logger.Error(ex, $"Error for {batchItem.Index} of {addBatches.Count}. Continuing anyway.");
				}
			});

			// Runs after all add batches, so a playlist in both sets would end up removed; the two
			// queries' WHERE clauses make the sets disjoint.
			var removedPlaylists = await GetAllSpotifyPlaylistsToRemoveAsync();
			var removeBatches = removedPlaylists.Batch(1000).ToList();
			await removeBatches.ItemIndex().ForEachAsync(1, async batchItem =>
			{
				try
				{
					_logger.Debug($"Begin remove indexing batch {batchItem.Index} of {removeBatches.Count}.");
					var playlists = batchItem.Item.ToList();

					await _adminSearchManager.RemoveSpotifyPlaylistsFromIndexAsync(playlists);

					_logger.Debug($"Done remove indexing batch {batchItem.Index} of {removeBatches.Count}.");
				}
				catch (Exception ex)
				{
					_logger.Error(ex, $"Error for remove batch {batchItem.Index} of {removeBatches.Count}. Continuing anyway.");
				}
			});
		}

		/// <summary>
		/// Returns URI-only items for Spotify playlists flagged Removed = 1 or listed as ignored
		/// for Spotify, which is enough to delete them from the index.
		/// </summary>
		private async Task<List<SpotifyPlaylistIndexItem>> GetAllSpotifyPlaylistsToRemoveAsync()
		{
			var playlists = new List<SpotifyPlaylistIndexItem>();

			using (var conn = await DatabaseHandler.GetOpenReadOnlyConnectionAsync())
			{
				// The LEFT JOIN with IS NOT NULL keeps a row when an ignore entry exists for this
				// playlist and service, even if Removed is 0.
				using (var cmd = new MySqlCommand("SELECT PlaylistUri " +
												"FROM tblSpotifyPlaylist AS p " +
												"LEFT JOIN tblPlaylistIgnoredPlaylist AS ip ON ip.playlistId = p.playlistUri AND ip.musicServiceId = @spotifyMusicServiceId " +
												"WHERE p.Removed = 1 " +
												"OR ip.playlistId IS NOT NULL ", conn))
				{
					cmd.Parameters.AddWithValue("@spotifyMusicServiceId", MusicService.Spotify);
					using (var reader = await cmd.ExecuteReaderAsync())
					{
						while (await reader.ReadAsync())
						{
							var playlistUri = reader.GetString("PlaylistUri");
							var playlist = new SpotifyPlaylistIndexItem { PlaylistUri = playlistUri };
							playlists.Add(playlist);
						}
					}
				}
			}

			return playlists;
		}

		/// <summary>
		/// Apple Music counterpart of the Spotify removal query; it joins ignores on p.id and reads
		/// the PlaylistId column into each item.
		/// </summary>
		private async Task<List<AppleMusicPlaylistIndexItem>> GetAllAppleMusicPlaylistsToRemoveAsync()
		{
			var removedPlaylists = new List<AppleMusicPlaylistIndexItem>();

			using (var conn = await DatabaseHandler.GetOpenReadOnlyConnectionAsync())
			{
				using (var cmd = new MySqlCommand("SELECT PlaylistId " +
												  "FROM tblAppleMusicPlaylist AS p " +
												  "LEFT JOIN tblPlaylistIgnoredPlaylist AS ip ON ip.playlistId = p.id AND ip.musicServiceId = @appleMusicMusicServiceId " +
												  "WHERE p.Removed = 1 " +
												  "OR ip.playlistId IS NOT NULL ", conn))
				{
					cmd.Parameters.AddWithValue("@appleMusicMusicServiceId", MusicService.AppleMusic);
					using (var reader = await cmd.ExecuteReaderAsync())
					{
						while (await reader.ReadAsync())
						{
							var playlistId = reader.GetString("PlaylistId");
							var playlist = new AppleMusicPlaylistIndexItem { PlaylistId = playlistId };
							removedPlaylists.Add(playlist);
						}
					}
				}
			}

			return removedPlaylists;
		}

		/// <summary>
		/// Loads every Spotify playlist that is not removed and not ignored, together with follower
		/// count and Buzz user display name.
		/// </summary>
		private async Task<List<SpotifyPlaylistIndexItem>> GetAllSpotifyPlaylistItemsAsync()
		{
			var playlists = new List<SpotifyPlaylistIndexItem>();

			using (var conn = await DatabaseHandler.GetOpenReadOnlyConnectionAsync())
			{
				// GROUP BY PlaylistUri collapses the extra rows the follower or user joins could
				// produce, leaving one item per URI.
				using (var cmd = new MySqlCommand("SELECT p.PlaylistUri, p.Name, p.Description, p.Image, p.User, p.CountryCode, p.Duration, p.TrackCount, p.UpdateDate, p.BuzzCategoryId, p.TrackLatestAdded, p.Public, f.Followers, u.DisplayName " +
													"FROM tblSpotifyPlaylist AS p " +
													"LEFT JOIN tblSpotifyPlaylistFollowers AS f ON f.PlaylistId = p.PlaylistId " +
													"LEFT JOIN BuzzUser AS u ON u.Username = p.User AND u.ServiceType = 0 " +
													"LEFT JOIN tblPlaylistIgnoredPlaylist AS ip ON ip.playlistId=p.playlistUri AND ip.musicServiceId=@spotifyMusicServiceId " +
													"WHERE p.Removed = 0 " +
													"AND ip.playlistId IS NULL " +
													"GROUP BY p.PlaylistUri", conn))
				{
					cmd.Parameters.AddWithValue("@spotifyMusicServiceId", MusicService.Spotify);
					using (var reader = await cmd.ExecuteReaderAsync())
					{
						while (await reader.ReadAsync())
						{
							var spotifyPlaylist = BuildPlaylistIndexItem(reader);
							playlists.Add(spotifyPlaylist);
						}
					}
				}
			}

			return playlists;
		}

		/// <summary>
		/// Reads one query row into an index item; missing duration, track count and followers
		/// become 0, while BuzzCategoryId stays null.
		/// </summary>
		private static SpotifyPlaylistIndexItem BuildPlaylistIndexItem(DbDataReader reader)
		{
			return new SpotifyPlaylistIndexItem
			{
				PlaylistUri = reader.GetString("PlaylistUri"),
				Name = reader.GetString("Name"),
				Description = reader.GetString("description"),
				Image = reader.GetString("image"),
				User = reader.GetString("user"),
				CountryCode = reader.GetString("countryCode"),
				Duration = reader.GetIntOrDefault("duration") ?? 0,
				TrackCount = reader.GetIntOrDefault("trackCount") ?? 0,
				UpdateDate = reader.GetDateTime("updateDate"),
				BuzzCategoryId = reader.GetIntOrDefault("buzzCategoryId"),
				Public = reader.GetBoolean("public"),
				Followers = reader.GetIntOrDefault("followers") ?? 0,
				TrackLatestAdded = reader.GetUtcDateTimeOrDefault("TrackLatestAdded"),
				UserDisplayName = reader.GetString("DisplayName")
			};
		}
	}

	/// <summary>
	/// PetaPoco maps this class to the named table; its properties correspond to that table's
	/// columns.
	/// </summary>
	[TableName("tblSpotifyArtistMonthlyListenerLog")]
	public class SpotifyArtistMonthlyListenerLogEntry
	{
		public string ArtistId { get; set; }
		public DateTime Date { get; set; }
		public long MonthlyListeners { get; set; }
		public long MonthlyListenersDelta { get; set; }
	}
}
