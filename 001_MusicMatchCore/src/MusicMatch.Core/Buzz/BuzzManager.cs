/*
 * Caching facade over BuzzFactory and the editorial playlist factory, using the distributed cache.
 * The full import-user list, each user's editorial playlists and the company ranking are each
 * cached under their own key. They are loaded on a miss and evicted by the save, delete and clear
 * methods, and the ranking also expires after twelve hours.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Serialization;
using Sony.Norraro.Contracts.Entities;
using Sony.Norraro.Contracts.Entities.Buzz;
using Sony.Norraro.Core.EditorialPlaylists;
using Sony.Norraro.DistributedCaching;

namespace Sony.Norraro.Core.Buzz
{
	public class BuzzManager
	{
		private readonly BuzzFactory _buzzFactory;
		private readonly IEditorialPlaylistFactory _editorialPlaylistFactory;
		private readonly DistributedCacheHandler _cacheHandler;

		public BuzzManager(
			BuzzFactory buzzFactory,
			IEditorialPlaylistFactory editorialPlaylistFactory,
			DistributedCacheHandler cacheHandler)
		{
			_buzzFactory = buzzFactory;
			_editorialPlaylistFactory = editorialPlaylistFactory;
			_cacheHandler = cacheHandler;
		}

		public async Task<BuzzImportUser> GetBuzzImportUserByName(string username)
		{
			return await _buzzFactory.GetBuzzImportUserByName(username);
		}
		public async Task<List<BuzzImportUser>> GetBuzzImportUsersById(string ids)
		{
			return await _buzzFactory.GetBuzzImportUsersById(ids);
		}

		public List<BuzzImportUser> GetBuzzImportUsers(Application app)
		{
			// A null application returns every user. Otherwise only users of that application are
			// kept, and the filtering runs on the cached full list.
			return GetBuzzImportUsers().Where(u => app == null ||u.ApplicationID == app.ID).ToList();
		}

		public List<BuzzImportUser> GetBuzzImportUsers()
		{
			var cacheKey = GetCacheKeyBuzzImportUsers();
			var users = _cacheHandler.GetList<BuzzImportUser>(cacheKey);

			if (users == null)
			{
				users = _buzzFactory.GetBuzzImportUsers();
				_cacheHandler.PutList(cacheKey, users);
			}

			return users;
		}

		public void SaveBuzzImportUser(BuzzImportUser user)
		{
			// An ID of 0 inserts a new user, and any other value updates the existing one. The
			// user list cache is then cleared so the next read reloads from the database.
			if (user.ID == 0)
			{
				_buzzFactory.AddBuzzImportUser(user);
			}
			else
			{
				_buzzFactory.UpdateBuzzImportUser(user);

			}
			// Only the user list is evicted here. That user's cached playlists stay until
			// ClearBuzzImportUserCache(user) is called.
			ClearBuzzImportUserCache();
		}

		public void DeleteBuzzImportUser(BuzzImportUser user)
		{
			_buzzFactory.DeleteBuzzImportUser(user);
			ClearBuzzImportUserCache();
		}
        

		/// <summary>
		/// Users are processed one after another, and their playlists are joined in user order. A
		/// playlist shared by two users appears twice.
		/// </summary>
		public async Task<List<EditorialPlaylist>> GetEditorialPlaylistsAsync(IEnumerable<BuzzImportUser> importUsers)
		{
			var playlists = new List<EditorialPlaylist>();
			foreach (var importUser in importUsers)
			{
				var playlistsForUser = await GetEditorialPlaylistsAsync(importUser);
				playlists.AddRange(playlistsForUser);
			}
			return playlists;
		}

		public async Task<List<EditorialPlaylist>> GetEditorialPlaylistsAsync(BuzzImportUser buzzImportUser)
		{
			var cacheKey = GetCacheKeyEditorialPlaylistsBuzzUser(buzzImportUser);

			// A miss, or a cached value of another type, loads the playlists by Spotify user name
			// and application and stores them under this user's key.
			if (!(_cacheHandler.Get(cacheKey) is List<EditorialPlaylist> playlists))
			{
			
				playlists = await _editorialPlaylistFactory.GetEditorialPlaylistsAsync(buzzImportUser.SpotifyUserName, buzzImportUser.ApplicationID);
				_cacheHandler.Put(cacheKey, playlists);
			}

			return playlists;
		}

		private string GetCacheKeyBuzzImportUsers()
		{
			return "BuzzImportUsers-1.1-" + typeof(BuzzImportUser) + ":1.0";
		}

		private string GetCacheKeyEditorialPlaylistsBuzzUser(BuzzImportUser importUser)
		{
			// Application 4 and user "abc" give "EditorialPlaylistsBuzzUser-1.3:<full type
			// name>:13:4:abc". The user name is part of the key, so renaming a user points the
			// lookup at a different key.
			return "EditorialPlaylistsBuzzUser-1.3:" + typeof(EditorialPlaylist) + ":13:" + importUser.ApplicationID+":"+importUser.SpotifyUserName;
		}

		private void ClearBuzzImportUserCache()
		{
			_cacheHandler.Remove(GetCacheKeyBuzzImportUsers());
		}
		/// <summary>
		/// Clears the user list and this user's playlist cache. Call it after changes that affect a
		/// user's playlists.
		/// </summary>
		public void ClearBuzzImportUserCache(BuzzImportUser user)
		{
			ClearBuzzImportUserCache();
			_cacheHandler.Remove(GetCacheKeyEditorialPlaylistsBuzzUser(user));
		}
        
		
        public Dictionary<BuzzCompany, int> GetTopBuzzCompanies()
        {
            var key = GetTopBuzzCompaniesCacheKey();

            if (!(_cacheHandler.Get(key) is Dictionary<BuzzCompany, int> companies))
            {
                companies = _buzzFactory.GetTopBuzzCompanies(); 
                // The ranking expires twelve hours after it is stored, counted from local time, or
                // sooner if ClearTopBuzzCompaniesCache runs.
                _cacheHandler.Put(key, companies, DateTime.Now.AddHours(12));
            }

            return companies;
        }

        public void ClearTopBuzzCompaniesCache()
        {
            var cacheKey = GetTopBuzzCompaniesCacheKey();
            _cacheHandler.Remove(cacheKey);
        }
        
        private string GetTopBuzzCompaniesCacheKey()
        {
            return $"TopBuzzCompanies-1.0:{typeof(BuzzCompany)}";
        }
	}
}
