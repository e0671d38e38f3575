/*
 * Keeps the set of Spotify region strings in tblSpotifyRegion. Reads are served from the
 * distributed cache and fall back to a read-only query on a miss. Adds and deletes run on a
 * writable connection, then remove the cached list and stamp the Region last-modified date, so the
 * next read reloads from the table.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using MySql.Data.MySqlClient;
using PetaPoco.Business;
using Sony.Norraro.Contracts.Abstractions;
using Sony.Norraro.Contracts.Definitions;
using Sony.Norraro.Contracts.Entities;
using Sony.Norraro.Database;
using Sony.Norraro.DistributedCaching;

namespace Sony.Norraro.Core.SpotifyRegion
{
	public class SpotifyRegionManager : ISpotifyRegionManager
	{
		private readonly DistributedCacheHandler _distributedCacheHandler;
		private readonly LastModified.LastModifiedManager _lastModifiedManager;
		private const string CacheKey = "SpotifyRegionManager-GetAvailableRegions";
		public SpotifyRegionManager(DistributedCacheHandler distributedCacheHandler, LastModified.LastModifiedManager lastModifiedManager)
		{
			_distributedCacheHandler = distributedCacheHandler;
			_lastModifiedManager = lastModifiedManager;
		}

		public async Task<List<string>> GetAvailableRegionsAsync()
		{
			// A miss, or a cached value that is not a List<string>, gives null and forces a
			// reload; a loaded empty list is still stored.
			var regions = _distributedCacheHandler.Get(CacheKey) as List<string>;
			if (regions == null)
			{
				regions = new List<string>();
				using (var conn = await DatabaseHandler.GetOpenReadOnlyConnectionAsync())
				{
					const string query = "SELECT strRegion FROM tblSpotifyRegion";
					var command = new MySqlCommand(query, conn);
					var reader = await command.ExecuteReaderAsync();
					while (await reader.ReadAsync())
					{
						regions.Add(reader.GetString(0));
					}
					reader.Close();
				}
				_distributedCacheHandler.Put(CacheKey, regions);
			}
			return regions;
		}

		public async Task AddRegionAsync(string region)
		{
			using (var conn = await DatabaseHandler.GetOpenConnectionAsync())
			{
				// INSERT IGNORE turns adding an existing region into a no-op; the cache is still
				// cleared and the date still stamped.
				const string query = "INSERT IGNORE INTO tblSpotifyRegion (strRegion) VALUES (@region)";
				var command = new MySqlCommand(query, conn);
				command.Parameters.AddWithValue("@region", region);
				await command.ExecuteNonQueryAsync();
			}
			ClearCache();
			await _lastModifiedManager.SetLastModifyDateAsync(null, EntityType.Region);
		}
		public async Task DeleteRegionAsync(string region)
		{
			using (var conn = await DatabaseHandler.GetOpenConnectionAsync())
			{
				// Removing an absent region changes zero rows but still clears the cache and
				// stamps the date.
				const string query = "DELETE FROM tblSpotifyRegion WHERE strRegion = @region";
				var command = new MySqlCommand(query, conn);
				command.Parameters.AddWithValue("@region", region);
				await command.ExecuteNonQueryAsync();
			}
			ClearCache();
			await _lastModifiedManager.SetLastModifyDateAsync(null, EntityType.Region);
		}

		private void ClearCache()
		{
			_distributedCacheHandler.Remove(CacheKey);
		}
	}
}
