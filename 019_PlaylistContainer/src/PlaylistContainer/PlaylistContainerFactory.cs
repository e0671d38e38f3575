/*
 * Stores, in MySQL, groups of playlists from different music services that are linked into one
 * shared container, along with a market value per playlist. A container row in
 * tblPlaylistContainer holds a name and a market. Each member playlist is a row in
 * tblPlaylistContainerPlaylist carrying the container id, service id and playlist id, so a
 * playlist's links are found by first finding its container. Most internal and public methods open
 * their own connection in a using block, while the private helpers and
 * AddPlaylistContainerAsyncInDb take the caller's connection so that several steps can share one
 * transaction. The two methods that look up and then insert commit their transaction only after
 * every step has succeeded. Market values live separately in tblPlaylistMarket and are read and
 * upserted without touching containers.
 */
using MySql.Data.MySqlClient;
using Sony.Norraro.Contracts.Definitions;
using Sony.Norraro.Database;
using Sony.Norraro.PlaylistContainer.Models;
using Sony.Norraro.Utility.Extensions;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Text;
using System.Threading.Tasks;

namespace Sony.Norraro.PlaylistContainer
{
    public class PlaylistContainerFactory
    {
        #region Adding

        /// <summary>
        /// Inserts a container row with only its name set, defaulting to null, and returns the
        /// auto-increment id MySQL assigned, read from LastInsertedId after the insert. Because it
        /// runs on the caller's connection, the new row belongs to whatever transaction the caller
        /// opened.
        /// </summary>
        internal async Task<int> AddPlaylistContainerAsyncInDb(string playlistId, int musicServiceId, MySqlConnection conn, string playlistContainerName = null)
        {
            MySqlCommand cmd = new MySqlCommand("INSERT INTO tblPlaylistContainer (PlaylistName) VALUES (@name)", conn);
            cmd.Parameters.AddWithValue("@name", playlistContainerName);
            await cmd.ExecuteNonQueryAsync();

            // LastInsertedId is a long, and this cast narrows it to the int used for container ids
            // throughout this class.
            return (int)cmd.LastInsertedId;
        }

        /// <summary>
        /// Finds the container holding the given playlist on the given service by joining the
        /// playlist's link row to its container row. It returns null when the playlist has no link
        /// row. If several rows match, each one overwrites the result, so the last row read is
        /// returned.
        /// </summary>
        private async Task<Models.PlaylistContainer> GetExistingPlaylistContainerFromDatabaseAsync(string playlistId, int musicServiceId, MySqlConnection conn)
        {
            MySqlCommand getContainerCommand = new MySqlCommand("SELECT pc.Id, pc.PlaylistName, pc.Market FROM tblPlaylistContainerPlaylist AS p INNER JOIN tblPlaylistContainer AS pc ON p.PlaylistContainerId = pc.Id WHERE MusicServiceId = @musicServiceId AND PlaylistId = @playlistId", conn);
            getContainerCommand.Parameters.AddWithValue("@musicServiceId", musicServiceId);
            getContainerCommand.Parameters.AddWithValue("@playlistId", playlistId);

            Models.PlaylistContainer container = null;
            using (DbDataReader reader = await getContainerCommand.ExecuteReaderAsync())
            {
                while (await reader.ReadAsync())
                {
                    container = new Models.PlaylistContainer
                    {
                        Id = reader.GetInt32("Id"),
                        Name = reader.GetString("PlaylistName"),
                        Market = reader.GetString("Market"),
                    };
                }

                reader.Close();
            }

            return container;
        }

        /// <summary>
        /// Loads a container by its own id without joining link rows, so it also finds a container
        /// that has no playlists yet. It returns null when no row has that id.
        /// </summary>
        private async Task<Models.PlaylistContainer> GetExistingPlaylistContainerFromDatabaseAsync(int playlistContainerId, MySqlConnection conn)
        {
            MySqlCommand getContainerCommand = new MySqlCommand("SELECT p.Id, p.PlaylistName, p.Market FROM tblPlaylistContainer AS p WHERE p.Id = @containerId", conn);
            getContainerCommand.Parameters.AddWithValue("@containerId", playlistContainerId);

            Models.PlaylistContainer container = null;
            using (DbDataReader reader = await getContainerCommand.ExecuteReaderAsync())
            {
                while (await reader.ReadAsync())
                {
                    container = new Models.PlaylistContainer
                    {
                        Id = reader.GetInt32("Id"),
                        Name = reader.GetString("PlaylistName"),
                        Market = reader.GetString("Market"),
                    };
                }

                reader.Close();
            }

            return container;
        }

        /// <summary>
        /// Returns the playlist's container, creating a container row if none exists. The lookup,
        /// the insert and the re-read share one connection and transaction, so the re-read sees the
        /// uncommitted insert. An exception before Commit leaves the insert uncommitted.
        /// </summary>
        internal async Task<Models.PlaylistContainer> GetOrCreatePlaylistContainerAsync(string playlistId, int musicServiceId)
        {
            using (MySqlConnection conn = DatabaseHandler.GetOpenConnection())
            using (MySqlTransaction transaction = await conn.BeginTransactionAsync())
            {
                Models.PlaylistContainer container = await GetExistingPlaylistContainerFromDatabaseAsync(playlistId, musicServiceId, conn);

                // no container exists for playlist, let's create one.
                if (container is null)
                {
                    int newContainerId = await AddPlaylistContainerAsyncInDb(playlistId, musicServiceId, conn);
                    // Re-reads by the new id rather than by playlist, because the first lookup's
                    // join needs a link row and this path inserts only the container row.
                    container = await GetExistingPlaylistContainerFromDatabaseAsync(newContainerId, conn);
                }

                transaction.Commit();
                return container;
            }
        }

        /// <summary>
        /// Read-only counterpart of GetOrCreatePlaylistContainerAsync: it returns null instead of
        /// creating a container when the playlist has none.
        /// </summary>
        internal async Task<Models.PlaylistContainer> GetPlaylistContainerAsync(string playlistId, int musicServiceId)
        {
            using (MySqlConnection conn = await DatabaseHandler.GetOpenReadOnlyConnectionAsync())
            {
                return await GetExistingPlaylistContainerFromDatabaseAsync(playlistId, musicServiceId, conn);
            }
        }

        /// <summary>
        /// Inserts one membership row tying a playlist on a music service to a container, using the
        /// caller's connection so that it joins the caller's transaction.
        /// </summary>
        private async Task AddPlaylistLinkToDatabaseAsync(int playlistContainerId, string playlistId, int musicServiceId, MySqlConnection conn)
        {
            MySqlCommand addLinkCommand = new MySqlCommand("INSERT INTO tblPlaylistContainerPlaylist (PlaylistContainerId, MusicServiceId, PlaylistId) VALUES (@containerId, @serviceId, @playlistId)", conn);
            addLinkCommand.Parameters.AddWithValue("@containerId", playlistContainerId);
            addLinkCommand.Parameters.AddWithValue("@serviceId", musicServiceId);
            addLinkCommand.Parameters.AddWithValue("@playlistId", playlistId);
            await addLinkCommand.ExecuteNonQueryAsync();
        }

        /// <summary>
        /// Puts two playlists into the same container, depending on which already have containers.
        /// If both have containers with different ids, or with the same id, it throws. If only one
        /// has a container, the other joins it. If neither has one, a new container named
        /// playlistName is created. For example, if source A is in container 5 and linked B has
        /// none, containerId becomes 5 and only B's row (5, B's service, B) is inserted.
        /// </summary>
        internal async Task AddPlaylistLinkAsync(string sourcePlaylistId, int sourceMusicServiceId, string linkedPlaylistId, int linkedMusicServiceId, string playlistName = null)
        {
            // MySqlTransaction is used here to prevent multiple playlist-containers being created.
            using (MySqlConnection conn = await DatabaseHandler.GetOpenConnectionAsync())
            using (MySqlTransaction transaction = await conn.BeginTransactionAsync())
            {
                // This stays null only when neither playlist has a container, and that is what
                // triggers the insert below.
                int? containerId = null;

                Models.PlaylistContainer sourcePlaylistContainer = await GetExistingPlaylistContainerFromDatabaseAsync(sourcePlaylistId, sourceMusicServiceId, conn);
                Models.PlaylistContainer linkedPlaylistContainer = await GetExistingPlaylistContainerFromDatabaseAsync(linkedPlaylistId, linkedMusicServiceId, conn);

                // These first two branches together cover every case where both lookups found a
                // container, so past them at most one of the two is non-null.
                if (sourcePlaylistContainer != null && linkedPlaylistContainer != null && sourcePlaylistContainer.Id != linkedPlaylistContainer.Id)
                {
                    throw new Exception("Both playlists already have (different) playlist containers");
                }
                else if (sourcePlaylistContainer != null && linkedPlaylistContainer != null)
                {
                    throw new Exception("Playlists are already connected.");
                }
                else
                {
                    if (sourcePlaylistContainer != null)
                    {
                        containerId = sourcePlaylistContainer.Id;
                    }
                    else if (linkedPlaylistContainer != null)
                    {
                        containerId = linkedPlaylistContainer.Id;
                    }
                }

                // if neither playlist has a playlist container, create one.
                if (!containerId.HasValue)
                {
                    // Same SQL as AddPlaylistContainerAsyncInDb, run inline on this connection so
                    // the new container is part of this transaction.
                    MySqlCommand cmd = new MySqlCommand("INSERT INTO tblPlaylistContainer (PlaylistName) VALUES (@name)", conn);
                    cmd.Parameters.AddWithValue("@name", playlistName);
                    await cmd.ExecuteNonQueryAsync();
                    containerId = (int)cmd.LastInsertedId;
                }

                // insert source playlist
                if (sourcePlaylistContainer == null)
                {
                    // Only a playlist that had no container gets a link row; a playlist already in
                    // containerId keeps its existing row.
                    await AddPlaylistLinkToDatabaseAsync(containerId.Value, sourcePlaylistId, sourceMusicServiceId, conn);
                }

                // insert linked playlist
                if (linkedPlaylistContainer == null)
                {
                    await AddPlaylistLinkToDatabaseAsync(containerId.Value, linkedPlaylistId, linkedMusicServiceId, conn);
                }

                // Commit runs after both inserts. An exception earlier, including the two thrown
                // above before any write, means nothing from this call is committed.
                transaction.Commit();
            }
        }

        #endregion

        #region Getting Containers

        /// <summary>
        /// Returns every link row of the container holding the given playlist, including the
        /// playlist's own row. It returns an empty list when the playlist belongs to no container.
        /// </summary>
        internal async Task<List<PlaylistContainerMusicService>> GetLinkedPlaylistsAsync(string playlistId, int musicServiceId)
        {
            using (MySqlConnection conn = await DatabaseHandler.GetOpenReadOnlyConnectionAsync())
            {
                return await GetPlaylistContainerMusicServicesFromDbAsync(playlistId, musicServiceId, conn);
            }
        }

        private async Task<List<PlaylistContainerMusicService>> GetPlaylistContainerMusicServicesFromDbAsync(string playlistId, int musicServiceId, MySqlConnection conn)
        {
            // Self-join: p finds the given playlist's link rows and pcp pulls every row sharing
            // their container id. For example, if container 7 holds (A, service 1) and (B, service
            // 2), querying A on service 1 returns both rows, each with PlaylistContainerId 7.
            MySqlCommand getAllLinkedPlaylists = new MySqlCommand("SELECT p.PlaylistContainerId, pcp.PlaylistId, pcp.MusicServiceId FROM tblPlaylistContainerPlaylist p INNER JOIN tblPlaylistContainerPlaylist pcp ON p.PlaylistContainerId = pcp.PlaylistContainerId WHERE p.PlaylistId = @playlistId AND p.musicServiceId = @musicServiceId", conn);
            getAllLinkedPlaylists.Parameters.AddWithValue("@playlistId", playlistId);
            getAllLinkedPlaylists.Parameters.AddWithValue("@musicServiceId", musicServiceId);

            using (DbDataReader reader = await getAllLinkedPlaylists.ExecuteReaderAsync())
            {
                List<Models.PlaylistContainerMusicService> playlists = await BuildPlaylistContainerMusicServicesAsync(reader);
                reader.Close();

                return playlists;
            }
        }

        /// <summary>
        /// Lists a container's link rows by its id; a container with no members gives an empty
        /// list.
        /// </summary>
        internal async Task<List<PlaylistContainerMusicService>> GetLinkedPlaylistsAsync(int playlistContainerId)
        {
            using (MySqlConnection conn = await DatabaseHandler.GetOpenReadOnlyConnectionAsync())
            {
                MySqlCommand getAllLinkedPlaylists = new MySqlCommand("SELECT PlaylistContainerId, PlaylistId, MusicServiceId FROM tblPlaylistContainerPlaylist WHERE PlaylistContainerId = @playlistContainerId", conn);
                getAllLinkedPlaylists.Parameters.AddWithValue("@playlistContainerId", playlistContainerId);

                DbDataReader reader = await getAllLinkedPlaylists.ExecuteReaderAsync();
                return await BuildPlaylistContainerMusicServicesAsync(reader);
            }
        }

        /// <summary>
        /// Removes the single link row matching container, playlist and service, and does nothing
        /// if none matches. The container row itself is kept even when this removes its last
        /// member.
        /// </summary>
        internal async Task DeleteLinkedPlaylistAsync(int playlistContainerId, string playlistId, int musicServiceId)
        {
            using (MySqlConnection conn = await DatabaseHandler.GetOpenConnectionAsync())
            {
                MySqlCommand deletePlaylistCommand = new MySqlCommand("DELETE FROM tblPlaylistContainerPlaylist WHERE PlaylistContainerId = @playlistContainerId AND PlaylistId = @playlistId AND MusicServiceId = @musicServiceId", conn);
                deletePlaylistCommand.Parameters.AddWithValue("@playlistContainerId", playlistContainerId);
                deletePlaylistCommand.Parameters.AddWithValue("@playlistId", playlistId);
                deletePlaylistCommand.Parameters.AddWithValue("@musicServiceId", musicServiceId);
                await deletePlaylistCommand.ExecuteNonQueryAsync();
            }
        }

        /// <summary>
        /// Turns each remaining reader row into a PlaylistContainerMusicService, keeping read order
        /// and reading columns by name. Any query passed in must therefore return
        /// PlaylistContainerId, PlaylistId and MusicServiceId. It consumes the reader but leaves
        /// closing it to the caller.
        /// </summary>
        private async Task<List<PlaylistContainerMusicService>> BuildPlaylistContainerMusicServicesAsync(DbDataReader reader)
        {
            List<PlaylistContainerMusicService> linkedPlaylists = new List<PlaylistContainerMusicService>();

            while (await reader.ReadAsync())
            {
                PlaylistContainerMusicService linkedPlaylist = new PlaylistContainerMusicService
                {
                    PlaylistContainerId = reader.GetInt32("PlaylistContainerId"),
                    PlaylistId = reader.GetString("PlaylistId"),
                    MusicServiceId = reader.GetInt32("MusicServiceId"),
                };
                linkedPlaylists.Add(linkedPlaylist);
            }

            return linkedPlaylists;
        }

        #endregion

        #region Updating

        /// <summary>
        /// Overwrites both the name and the market of the container matching container.Id, so
        /// fields the caller did not mean to change must still hold their current values. The
        /// Playlists list is ignored, and an Id with no matching row updates nothing.
        /// </summary>
        internal async Task UpdatePlaylistContainerMetaDataAsync(Models.PlaylistContainer container)
        {
            using (MySqlConnection conn = await DatabaseHandler.GetOpenConnectionAsync())
            {
                MySqlCommand command = new MySqlCommand("UPDATE tblPlaylistContainer SET PlaylistName = @name, Market = @market WHERE Id = @containerId", conn);
                command.Parameters.AddWithValue("@name", container.Name);
                command.Parameters.AddWithValue("@market", container.Market);
                command.Parameters.AddWithValue("@containerId", container.Id);
                await command.ExecuteNonQueryAsync();
            }
        }

        #endregion

        #region Markets

        /// <summary>
        /// Returns the market stored for one playlist on one service, or null when no row exists;
        /// only the first row read is used.
        /// </summary>
        public async Task<string> GetPlaylistMarketAsync(string playlistId, MusicService musicService)
        {
            using (MySqlConnection conn = await DatabaseHandler.GetOpenReadOnlyConnectionAsync())
            {
                string sql = "SELECT Market FROM tblPlaylistMarket WHERE PlaylistId = @playlistId AND MusicServiceId = @musicServiceId";
                using (MySqlCommand cmd = new MySqlCommand(sql, conn))
                {
                    cmd.Parameters.AddWithValue("@playlistId", playlistId);
                    cmd.Parameters.AddWithValue("@musicServiceId", musicService);

                    using (DbDataReader reader = await cmd.ExecuteReaderAsync())
                    {
                        if (reader.Read())
                        {
                            return reader.GetString("Market");
                        }
                    }
                }

                return null;
            }
        }

        /// <summary>
        /// Loads every playlist-to-market pair for one service into a dictionary keyed by playlist
        /// id. A playlist id returned twice would make Dictionary.Add throw.
        /// </summary>
        public async Task<Dictionary<string, string>> GetPlaylistMarketMappingsAsync(MusicService musicService)
        {
            Dictionary<string, string> playlistMarketMappings = new Dictionary<string, string>();

            using (MySqlConnection conn = await DatabaseHandler.GetOpenReadOnlyConnectionAsync())
            {
                string sql = "SELECT PlaylistId, Market FROM tblPlaylistMarket WHERE MusicServiceId = @musicServiceId";
                using (MySqlCommand cmd = new MySqlCommand(sql, conn))
                {
                    cmd.Parameters.AddWithValue("@musicServiceId", musicService);

                    using (DbDataReader reader = await cmd.ExecuteReaderAsync())
                    {
                        while (reader.Read())
                        {
                            // Columns are read by position, 0 for PlaylistId and 1 for Market,
                            // matching the order in the SELECT.
                            playlistMarketMappings.Add(reader.GetString(0), reader.GetString(1));
                        }
                    }
                }
            }

            return playlistMarketMappings;
        }

        /// <summary>
        /// Upsert: inserts the market for a playlist on a service, or, when the insert hits an
        /// existing unique or primary key, replaces that row's Market with the new value.
        /// </summary>
        internal async Task SetPlaylistMarketAsync(string playlistId, MusicService musicService, string market)
        {
            using (MySqlConnection conn = await DatabaseHandler.GetOpenConnectionAsync())
            using (MySqlCommand cmd = new MySqlCommand("INSERT INTO tblPlaylistMarket (PlaylistId, MusicServiceId, Market) VALUES (@playlistId, @musicServiceId, @market) ON DUPLICATE KEY UPDATE Market=@market", conn))
            {
                cmd.Parameters.AddWithValue("@playlistId", playlistId);
                cmd.Parameters.AddWithValue("@musicServiceId", musicService);
                cmd.Parameters.AddWithValue("@market", market);

                await cmd.ExecuteNonQueryAsync();
            }
        }

        #endregion
    }
}
