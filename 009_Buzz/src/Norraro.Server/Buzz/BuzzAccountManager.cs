/*
 * Reads and writes Buzz categories, groups and users in a MySQL database, mixing PetaPoco
 * repository calls, raw MySqlCommand queries and Dapper. User reads join BuzzUserTag and fold each
 * user's tag rows into one comma-joined column, which BuildBuzzUser splits back into a list. User
 * writes first store the row, then replace its tag rows in a transaction, and finally bump the
 * BuzzUser last-modified marker through the injected LastModifiedManager. Group and category calls
 * touch only their own tables and do not update that marker.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MySql.Data.MySqlClient;
using PetaPoco;
using Sony.Norraro.Contracts.Abstractions;
using PetaPoco.Business;
using Sony.Norraro.Contracts.Definitions;
using Sony.Norraro.Contracts.Entities.Buzz;
using System.Data.Common;
using System.Data;
using Sony.Norraro.Core.LastModified;
using Sony.Norraro.Database;
using Sony.Norraro.Utility.Extensions;
using Dapper;
using System.Text;

namespace Sony.Norraro.Buzz
{
    /// <summary>
    /// Every user query opens its own connection from DatabaseHandler and disposes it before
    /// returning, so no connection is shared between calls.
    /// </summary>
    public class BuzzAccountManager : IBuzzAccountManager
    {
        /// <summary>
        /// Only user add, update and delete use this, to mark EntityType.BuzzUser as changed after
        /// the database write.
        /// </summary>
        private readonly LastModifiedManager _lastModifiedManager;

        /// <summary>
        /// The manager is stored as given; no null check is made here.
        /// </summary>
        public BuzzAccountManager(LastModifiedManager lastModifiedManager)
        {
            _lastModifiedManager = lastModifiedManager;
        }

        /// <summary>
        /// Get a list of all local buzz categories.
        /// </summary>
        /// <returns></returns>
        public IEnumerable<BuzzCategory> GetBuzzCategories() => PetaPocoRepository.Instance.Fetch<BuzzCategory>();

        /// <summary>
        /// Task.Run moves the synchronous PetaPoco fetch onto a thread-pool thread, so the call is
        /// only asynchronous from the caller's side.
        /// </summary>
        public async Task<IEnumerable<BuzzCategory>> GetCategoriesAsync() => await Task.Run(() => GetBuzzCategories());
        
        /// <summary>
        /// Get a buzz category by its ID.
        /// </summary>
        /// <param name="categoryId"></param>
        /// <returns></returns>
        public BuzzCategory GetBuzzCategory(int categoryId) => PetaPocoRepository.Instance.SingleOrDefault<BuzzCategory>(categoryId);

        /// <summary>
        /// Get a list of local buzz groups.
        /// </summary>
        /// <param name="groupIds"></param>
        /// <returns></returns>
        public List<BuzzGroup> GetBuzzGroups(IEnumerable<int> groupIds) => PetaPocoRepository.Instance.Fetch<BuzzGroup>("WHERE Id IN (@groupIds)", new {groupIds = groupIds.ToArray()});

        /// <summary>
        /// Get all Buzz Groups in a Buzz Category.
        /// </summary>
        /// <param name="category"></param>
        /// <returns></returns>
        public List<BuzzGroup> GetBuzzGroups(BuzzCategory category) => PetaPocoRepository.Instance.Fetch<BuzzGroup>("WHERE CategoryID=@0", category.ID);

        /// <summary>
        /// Get a buzz grup by its PK ID.
        /// </summary>
        /// <param name="groupId"></param>
        /// <returns></returns>
        public BuzzGroup GetBuzzGroup(int groupId) => PetaPocoRepository.Instance.SingleOrDefault<BuzzGroup>(groupId);

        /// <summary>
        /// Add a buzz group.
        /// </summary>
        /// <param name="buzzGroup"></param>
        /// <returns></returns>
        public BuzzGroup AddGroup(BuzzGroup buzzGroup) => PetaPocoRepository.Instance.Upsert(buzzGroup);

        /// <summary>
        /// The enum is cast to its integer value and passed by name, so buzzCategoryId stays null
        /// and only the music service filter applies.
        /// </summary>
        public async Task<IEnumerable<BuzzUser>> GetBuzzUsersAsync(MusicService musicServiceId) => await GetBuzzUsersAsync(musicServiceId: (int)musicServiceId);

        /// <summary>
        /// Get a list of buzz users.
        /// </summary>
        /// <param name="buzzCategoryId"></param>
        /// <param name="musicServiceId"></param>
        /// <returns></returns>
        public async Task<IEnumerable<BuzzUser>> GetBuzzUsersAsync(int? buzzCategoryId = null, int? musicServiceId = null)
        {
            // Stays empty, not null, when no row matches.
            var buzzUsers = new List<BuzzUser>();
            // The using block disposes the connection after the reader is drained, so every row is
            // built before the method returns.
            using (var conn = await DatabaseHandler.GetOpenConnectionAsync())
            {
                // Each "@x IS NULL OR column=@x" pair turns a filter off when its argument is
                // null; for example, categoryId null and musicServiceId 3 returns every user on
                // service 3 in any category. The LEFT JOIN keeps users with no tags, and GROUP BY
                // bu.Id folds the one-row-per-tag join back into one row per user.
                var cp = new MySqlCommand(@"SELECT bu.id, bu.Username, bu.DisplayName, bu.CategoryId, bu.ServiceType, bu.musicServiceId, bu.CountryCode, bu.ImportPlaylists, bu.subscribers, bu.playlistSubscribers, bu.error, GROUP_CONCAT(bt.Tag) as tags, bu.image FROM BuzzUser AS bu LEFT JOIN BuzzUserTag AS bt ON bu.ID = bt.BuzzUserId WHERE (@categoryID IS NULL OR CategoryID=@categoryId) AND (@musicServiceId IS NULL OR musicServiceId=@musicServiceId) GROUP BY bu.Id", conn);
                // A null int? is passed as a null parameter value, which is what makes the IS NULL
                // branch of the matching filter true.
                cp.Parameters.AddWithValue("@CategoryId", buzzCategoryId);
                cp.Parameters.AddWithValue("@musicServiceId", musicServiceId);
                using (var reader = await cp.ExecuteReaderAsync())
                {
                    while (await reader.ReadAsync())
                    {
                        // Each row is mapped by column name, so the SELECT list must keep the
                        // names BuildBuzzUser reads.
                        buzzUsers.Add(BuildBuzzUser(reader));
                    }
                }
            }

            return buzzUsers;
        }
        
        /// <summary>
        /// Returns a projection rather than BuzzUser: Dapper maps the aliased columns (AccountId,
        /// AccountName, CategoryId, CategoryName, MarketCode) onto T's members by name.
        /// </summary>
        public async Task<IEnumerable<T>> GetBuzzUsersAsync<T>(int? buzzCategoryId = null, int? musicServiceId = null)
        {
            using (var conn = await DatabaseHandler.GetOpenConnectionAsync())
            {
                var sqlCommandSb = new StringBuilder();
                // COALESCE falls back to Username when DisplayName is NULL. The LEFT JOIN keeps
                // users whose category has no BuzzCategory row, leaving CategoryName null.
                sqlCommandSb.Append("SELECT bu.Username as AccountId, COALESCE(bu.DisplayName, bu.Username) as AccountName, bu.CategoryID as CategoryId, bc.Name as CategoryName, bu.CountryCode as MarketCode FROM BuzzUser AS bu LEFT JOIN BuzzCategory AS bc ON bu.CategoryId = bc.ID ");
                // The WHERE clause is built only from the filters that have values. With both set
                // the text becomes "... WHERE CategoryID = @buzzCategoryId AND musicServiceId =
                // @musicServiceId GROUP BY bu.Id"; with neither set no WHERE is added.
                if (buzzCategoryId.HasValue || musicServiceId.HasValue)
                {
                    sqlCommandSb.Append("WHERE ");

                    if (buzzCategoryId.HasValue)
                    {
                        sqlCommandSb.Append("CategoryID = @buzzCategoryId ");
                    }

                    // AND is needed only when both conditions are present, so it sits between the
                    // two appends.
                    if(buzzCategoryId.HasValue && musicServiceId.HasValue)
                    {
                        sqlCommandSb.Append("AND ");
                    }
                    
                    if (musicServiceId.HasValue)
                    {
                        sqlCommandSb.Append("musicServiceId = @musicServiceId");
                    }
                }

                // The leading space keeps GROUP BY apart from the music service clause, which is
                // appended without a trailing space.
                sqlCommandSb.Append(" GROUP BY bu.Id");
                var sqlCommand = sqlCommandSb.ToString();

                // Both values are always sent; a parameter the SQL text does not use is simply not
                // referenced.
                return await conn.QueryAsync<T>(sqlCommand, new { buzzCategoryId, musicServiceId });
            }
        }

        /// <summary>
        /// Expects the full column set of the tag-joined SELECTs above. The nullable columns
        /// categoryId, subscribers and playlistSubscribers go through the OrDefault helpers.
        /// </summary>
        private BuzzUser BuildBuzzUser(DbDataReader reader)
        {
            // Tags arrive as GROUP_CONCAT output, e.g. "rock,pop" becomes ["rock", "pop"]. A user
            // with no tag rows gets NULL there, and the null-conditional then leaves Tags null
            // instead of an empty list.
            var buzzUser = new BuzzUser
            {
                ID = reader.GetInt32("Id"),
                Username = reader.GetString("username"),
                DisplayName = reader.GetString("displayname"),
                BuzzCategoryId = reader.GetIntOrDefault("categoryId"),
                ServiceType = (ServiceType)reader.GetInt32("serviceType"),
                MusicServiceId = reader.GetInt32("musicServiceId"),
                CountryCode = reader.GetString("countryCode"),
                ImportPlaylists = reader.GetBoolean("importPlaylists"),
                Subscribers = reader.GetIntOrDefault("subscribers"),
                PlaylistSubscribers = reader.GetLongOrDefault("playlistSubscribers"),
                Error = reader.GetBoolean("error"),
                Tags = reader.GetString("tags")?.Split(',').ToList(),
                Image = reader.GetString("image"),
            };

            return buzzUser;
        }

        /// <summary>
        /// Get a list of uncategorized buzz users.
        /// </summary>
        /// <param name="musicServiceId"></param>
        /// <returns></returns>
        public async Task<List<BuzzUser>> GetUncategorizedBuzzUsersAsync(int? musicServiceId = null)
        {
            // An empty list is returned when every matching user already has a category.
            var buzzUsers = new List<BuzzUser>();
            using (var conn = await DatabaseHandler.GetOpenConnectionAsync())
            {
                // The same query as GetBuzzUsersAsync, except that CategoryID IS NULL is fixed, so
                // only users not yet placed in any category are returned; the music service filter
                // stays optional.
                var cp = new MySqlCommand(@"SELECT bu.id, bu.Username, bu.DisplayName, bu.CategoryId, bu.ServiceType, bu.musicServiceId, bu.CountryCode, bu.ImportPlaylists, bu.subscribers, bu.playlistSubscribers, bu.error, GROUP_CONCAT(bt.Tag) as tags, bu.image FROM BuzzUser AS bu LEFT JOIN BuzzUserTag AS bt ON bu.ID = bt.BuzzUserId WHERE CategoryID IS NULL AND (@musicServiceId IS NULL OR MusicServiceId=@musicServiceId) GROUP BY bu.Id", conn);
                cp.Parameters.AddWithValue("@musicServiceId", musicServiceId);
                using (var reader = await cp.ExecuteReaderAsync())
                {
                    while (await reader.ReadAsync())
                    {
                        buzzUsers.Add(BuildBuzzUser(reader));
                    }
                }
            }

            return buzzUsers;
        }

        /// <summary>
        /// Get a buzz user by its username and service type.
        /// </summary>
        /// <param name="username"></param>
        /// <param name="serviceType"></param>
        /// <returns></returns>
        public async Task<BuzzUser> GetBuzzUserAsync(string username, ServiceType serviceType)
        {
            // Stays null when no user matches, and callers get null back.
            BuzzUser buzzUser = null;
            using (var conn = await DatabaseHandler.GetOpenConnectionAsync())
            {
                var cp = new MySqlCommand(@"SELECT bu.id, bu.Username, bu.DisplayName, bu.CategoryId, bu.ServiceType, bu.musicServiceId, bu.CountryCode, bu.ImportPlaylists, bu.subscribers, bu.playlistSubscribers, bu.error, GROUP_CONCAT(bt.Tag) as tags, bu.image FROM BuzzUser AS bu LEFT JOIN BuzzUserTag AS bt ON bu.ID = bt.BuzzUserId WHERE Username = @username AND ServiceType=@serviceType GROUP BY bu.Id", conn);
                cp.Parameters.AddWithValue("@username", username);
                cp.Parameters.AddWithValue("@serviceType", serviceType);
                using (var reader = await cp.ExecuteReaderAsync())
                {
                    // Only the first row is read. The GROUP BY yields one row per user id, so
                    // extra users with the same username and service type would be ignored.
                    if (await reader.ReadAsync())
                    {
                        buzzUser = BuildBuzzUser(reader);
                    }
                }
            }

            return buzzUser;
        }

        /// <summary>
        /// Get a buzz user by its username and MS ID.
        /// </summary>
        /// <param name="username"></param>
        /// <param name="musicServiceId"></param>
        /// <returns></returns>
        public async Task<BuzzUser> GetBuzzUserAsync(string username, int musicServiceId)
        {
            // Null is returned when no row matches this username and music service id.
            BuzzUser buzzUser = null;
            using (var conn = await DatabaseHandler.GetOpenConnectionAsync())
            {
                // Filters on MusicServiceId rather than ServiceType, bound through the
                // @musicService parameter name set below.
                var cp = new MySqlCommand(@"SELECT bu.id, bu.Username, bu.DisplayName, bu.CategoryId, bu.ServiceType, bu.musicServiceId, bu.CountryCode, bu.ImportPlaylists, bu.subscribers, bu.playlistSubscribers, bu.error, GROUP_CONCAT(bt.Tag) as tags, bu.image FROM BuzzUser AS bu LEFT JOIN BuzzUserTag AS bt ON bu.ID = bt.BuzzUserId WHERE Username = @username AND MusicServiceId=@musicService GROUP BY bu.Id", conn);
                cp.Parameters.AddWithValue("@username", username);
                cp.Parameters.AddWithValue("@musicService", musicServiceId);
                using (var reader = await cp.ExecuteReaderAsync())
                {
                    if (await reader.ReadAsync())
                    {
                        buzzUser = BuildBuzzUser(reader);
                    }
                }
            }

            return buzzUser;
        }

        /// <summary>
        /// Get a buzz user by its PK ID.
        /// </summary>
        /// <param name="buzzUserId"></param>
        /// <returns></returns>
        public async Task<BuzzUser> GetBuzzUserAsync(int buzzUserId)
        {
            // Null when the id has no row.
            BuzzUser buzzUser = null;
            using (var conn = await DatabaseHandler.GetOpenConnectionAsync())
            {
                // Filters on the primary key, so at most one grouped row comes back.
                var cp = new MySqlCommand(@"SELECT bu.id, bu.Username, bu.DisplayName, bu.CategoryId, bu.ServiceType, bu.musicServiceId, bu.CountryCode, bu.ImportPlaylists, bu.subscribers, bu.playlistSubscribers, bu.error, GROUP_CONCAT(bt.Tag) as tags, bu.image FROM BuzzUser AS bu LEFT JOIN BuzzUserTag AS bt ON bu.ID = bt.BuzzUserId WHERE bu.id=@id GROUP BY bu.Id", conn);
                cp.Parameters.AddWithValue("@id", buzzUserId);
                var reader = await cp.ExecuteReaderAsync();
                if (await reader.ReadAsync())
                {
                    buzzUser = BuildBuzzUser(reader);
                }
            }

            return buzzUser;
        }

        /// <summary>
        /// Add a buzz user to a Buzz Category.
        /// </summary>
        /// <param name="buzzUser"></param>
        /// <returns></returns>
        public async Task<BuzzUser> AddBuzzUserAsync(BuzzUser buzzUser)
        {
            // Tags are written using the object Upsert returns, so its ID must identify the stored
            // row before the tag replacement runs.
            var newBuzzUser =  PetaPocoRepository.Instance.Upsert(buzzUser);
            await SetBuzzUserAccountTagsAsync(newBuzzUser);
            
            // The marker is set only after the row and its tags are written. An exception in
            // either step skips it.
            await _lastModifiedManager.SetLastModifyDateAsync(entityType: EntityType.BuzzUser);
            return newBuzzUser;
        }

        /// <summary>
        /// Passing columns limits the update to those columns. Tags are rewritten only when a
        /// column list is given; with columns null, BuzzUserTag rows are left as they are by this
        /// method.
        /// </summary>
        public async Task<BuzzUser> UpdateBuzzUserAsync(BuzzUser buzzUser, List<string> columns = null)
        {
            PetaPocoRepository.Instance.Update(buzzUser, columns);

            if (columns != null)
            {
                await SetBuzzUserAccountTagsAsync(buzzUser);
            }

            await _lastModifiedManager.SetLastModifyDateAsync(entityType:EntityType.BuzzUser);
            return buzzUser;
        }

        /// <summary>
        /// Replaces a user's tags wholesale: all existing rows for buzzUser.ID are deleted, then
        /// one row is inserted per tag. A null or empty Tags list therefore leaves the user with no
        /// tags.
        /// </summary>
        private async Task SetBuzzUserAccountTagsAsync(BuzzUser buzzUser)
        {
            using (var conn = await DatabaseHandler.GetOpenConnectionAsync())
            {
                // The delete and all inserts share this transaction, so other readers never see
                // the tags half-replaced once it commits.
                var trans = conn.BeginTransaction();

                var deleteCommand = new MySqlCommand("DELETE FROM BuzzUserTag WHERE BuzzUserId=@BuzzUserId", conn, trans);
                deleteCommand.Parameters.Add(new MySqlParameter("@BuzzUserId", buzzUser.ID));
                await deleteCommand.ExecuteNonQueryAsync();

                if (buzzUser.Tags != null)
                {
                    foreach (var accountTag in buzzUser.Tags)
                    {
                        // One command per tag. A repeated tag in the list is inserted once for
                        // each occurrence unless the table rejects it.
                        var command = new MySqlCommand("INSERT INTO BuzzUserTag (BuzzUserId, Tag) VALUES (@BuzzUserId, @Tag)", conn, trans);
                        command.Parameters.Add(new MySqlParameter("@BuzzUserId", buzzUser.ID));
                        command.Parameters.Add(new MySqlParameter("@Tag", accountTag));
                        await command.ExecuteNonQueryAsync();
                    }   
                }

                // Nothing is committed if any earlier statement throws, because control leaves the
                // using block before this line.
                trans.Commit();
            }
        }
        
        /// <summary>
        /// Add a Buzz User into a specified group.
        /// </summary>
        /// <param name="buzzUser"></param>
        /// <param name="buzzGroup"></param>
        public void AddBuzzUserToGroup(BuzzUser buzzUser, BuzzGroup buzzGroup)
        {
            // INSERT IGNORE turns errors such as a duplicate key into warnings, so adding an
            // existing membership again does not throw. No last-modified marker is set here.
            PetaPocoRepository.Instance.Execute(new Sql("INSERT IGNORE INTO BuzzGroupUser (UserID, GroupID) VALUES (@0, @1)", buzzUser.ID, buzzGroup.ID));
        }

        /// <summary>
        /// List the Buzz Users in a buzz category mapped to their groups.
        /// </summary>
        /// <param name="buzzCategory"></param>
        /// <returns></returns>
        public List<BuzzGroupUserMapping> GetBuzzUserGroupMapping(BuzzCategory buzzCategory)
        {
            // The inner join limits results to memberships whose group is in the given category;
            // users with no group there do not appear. SELECT * returns columns from both tables,
            // which PetaPoco maps onto BuzzGroupUserMapping by name.
            Sql query = Sql.Builder.Select("*")
                .From("BuzzGroupUser")
                .InnerJoin("BuzzGroup").On("BuzzGroupUser.GroupID=BuzzGroup.ID")
                .Where("BuzzGroup.CategoryID=@0", buzzCategory.ID);

            return PetaPocoRepository.Instance.Fetch<BuzzGroupUserMapping>(query);
        }

        public async Task DeleteBuzzUserAsync(BuzzUser existingBuzzUser)
        {
            // The repository delete runs first, so the last-modified marker is only set if the
            // delete does not throw.
            PetaPocoRepository.Instance.Delete(existingBuzzUser);
            await _lastModifiedManager.SetLastModifyDateAsync(entityType: EntityType.BuzzUser);
        }
    }
}
