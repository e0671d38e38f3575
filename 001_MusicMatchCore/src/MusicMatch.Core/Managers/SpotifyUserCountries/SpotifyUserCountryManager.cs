/*
 * Keeps the whole SpotifyUserCountry table as one list in the distributed cache and answers
 * lookups by id or user name by scanning that list in memory. Saves and deletes go through
 * SpotifyUserCountryFactory, then drop that single cache entry so the next read reloads the table,
 * and then record a last-modified date for the SpotifyUserCountry entity type.
 */
using Sony.Norraro.Contracts.Entities;
using System;
using System.Collections.Generic;
using System.Linq;
using Sony.Norraro.DistributedCaching;
using System.Collections;
using Sony.Norraro.Contracts.Definitions;
using Sony.Norraro.Core.LastModified;

namespace Sony.Norraro.Core.SpotifyUserCountries
{
	public class SpotifyUserCountryManager
	{
		#region Constructors
		private readonly DistributedCacheHandler _cacheHandler;
		private readonly SpotifyUserCountryFactory _factory;
		private readonly LastModifiedManager _lastModifiedManager; 

		public SpotifyUserCountryManager(DistributedCacheHandler distributedCacheHandler, SpotifyUserCountryFactory spotifyUserCountryFactory, LastModifiedManager lastModifiedManager)
		{
			_cacheHandler = distributedCacheHandler;
			_factory = spotifyUserCountryFactory;
			_lastModifiedManager = lastModifiedManager;
			}
		#endregion

		#region SpotifyUserCountryGet

		public SpotifyUserCountry GetSpotifyUserCountry(int ID)
		{
			// Performs a linear scan of the cached list and returns null when no entry has that
			// id.
			return GetSpotifyUsersCountry().FirstOrDefault(u => u.ID == ID);
		}

		public SpotifyUserCountry GetSpotifyUserCountry(string username)
		{
			// The user name comparison ignores case under invariant rules, and the first match
			// wins if several rows share a name.
			return GetSpotifyUsersCountry().FirstOrDefault(u => string.Equals(u.SpotifyUserName, username, StringComparison.InvariantCultureIgnoreCase));
		}

		public IEnumerable<SpotifyUserCountry> GetSpotifyUsersCountry()
		{
			List<SpotifyUserCountry> spotifyCountryUsers = _cacheHandler.Get(GetSpotifyUsersCountryCacheKey()) as List<SpotifyUserCountry>;

			if (spotifyCountryUsers == null)
			{
				spotifyCountryUsers = _factory.GetSpotifyCountryUsers();
				_cacheHandler.Put(GetSpotifyUsersCountryCacheKey(), spotifyCountryUsers);
			}
			return spotifyCountryUsers;
		}

		private string GetSpotifyUsersCountryCacheKey()
		{
			return $"SpotifyUsersCountry{typeof(SpotifyUserCountry)}:{1}";
		}

		#endregion


		#region SpotifyUserCountrySave

		public SpotifyUserCountry SaveSpotifyUsersCountry(SpotifyUserCountry spotifyUserCountry)
		{
			// An ID of 0 marks an unsaved entity and leads to an insert; any other value is
			// treated as an existing row and is updated.
			if (spotifyUserCountry.ID == 0)
			{
				spotifyUserCountry = _factory.AddSpotifyCountryUser(spotifyUserCountry);
			}
			else
			{
				spotifyUserCountry = _factory.UpdateSpotifyCountryUser(spotifyUserCountry);
			}

			// This runs after the database write, so the next GetSpotifyUsersCountry reloads the
			// table with the change included.
			ClearCache(spotifyUserCountry);

			// The last-modified date is set for the entity type as a whole, with null passed as
			// the first argument.
			_lastModifiedManager.SetLastModifyDate(null, EntityType.SpotifyUserCountry);

			return spotifyUserCountry;
		}

		#endregion

		#region SpotifyUserCountryDelete

		public void DeleteSpotifyUsersCountry(SpotifyUserCountry user)
		{
			_factory.DeleteSpotifyCountryUser(user);

			ClearCache(user);

			_lastModifiedManager.SetLastModifyDate(null, EntityType.SpotifyUserCountry);
		}

		#endregion

		#region private methods

		/// <summary>
		/// All rows share one cache key, so any change removes the entire cached list.
		/// </summary>
		private void ClearCache(SpotifyUserCountry spotifyUserCountry)
		{
			_cacheHandler.Remove(GetSpotifyUsersCountryCacheKey());
		}

		#endregion
	}
}
