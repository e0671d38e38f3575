/*
 * Keeps a list of ignored playlists in tblPlaylistIgnoredPlaylist, each entry a pair of playlist
 * ID and music service ID. Every method awaits its own connection from
 * DatabaseHandler.GetOpenConnectionAsync and disposes it when the using block ends. Adding is
 * idempotent through INSERT IGNORE. Reading can be limited to one service. Deleting removes only
 * the exact pair given.
 */
using Sony.Norraro.Contracts.Definitions;
using Sony.Norraro.Contracts.Entities;
using Sony.Norraro.Database;
using Sony.Norraro.Playlists.Spotify.Model;
using Sony.Norraro.Utility.Extensions;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Sony.Norraro.Playlists
{
    public class IgnoredPlaylistsManager
    {
        /// <summary>
        /// If the pair already exists, INSERT IGNORE skips the row instead of failing, so repeated
        /// calls leave one entry.
        /// </summary>
        public async Task AddIgnoredPlaylistAsync(MusicServicePlaylistReference playlist)
        {
            using (var conn = await DatabaseHandler.GetOpenConnectionAsync())
            {
                var cmd = new MySql.Data.MySqlClient.MySqlCommand("INSERT IGNORE INTO tblPlaylistIgnoredPlaylist (PlaylistId, MusicServiceId) VALUES (@playlistId, @musicServiceId)", conn);
                cmd.Parameters.AddWithValue("@playlistId", playlist.PlaylistId);
                cmd.Parameters.AddWithValue("@musicServiceId", playlist.MusicServiceId);
                await cmd.ExecuteNonQueryAsync();
            }
        }

        /// <summary>
        /// With no service given, the parameter is null and the "IS NULL" branch returns entries
        /// for every service. Otherwise only rows for that service are returned.
        /// </summary>
        public async Task<List<MusicServicePlaylistReference>> GetIgnoredPlaylistsAsync(MusicService? musicService = null)
        {
            var playlists = new List<MusicServicePlaylistReference>();

            using (var conn = await DatabaseHandler.GetOpenConnectionAsync())
            {
                var cmd = new MySql.Data.MySqlClient.MySqlCommand("SELECT PlaylistId, MusicServiceId FROM tblPlaylistIgnoredPlaylist WHERE (@MusicServiceId IS NULL OR MusicServiceId=@MusicServiceId)", conn);
                cmd.Parameters.AddWithValue("@musicServiceId", musicService);

                using (var reader = await cmd.ExecuteReaderAsync())
                {
                    while (await reader.ReadAsync())
                    {
                        var playlistId = reader.GetString("playlistId");
                        var serviceId = reader.GetInt32("musicServiceId");

                        // Each row becomes a new reference built from its stored playlist ID and
                        // service ID, in the order the reader returns the rows.
                        playlists.Add(new MusicServicePlaylistReference(playlistId, serviceId));
                    }
                }
            }

            return playlists;
        }

        /// <summary>
        /// Both the playlist ID and the service ID must match, so the same playlist ID ignored
        /// under another service stays in the list.
        /// </summary>
        public async Task DeleteIgnoredPlaylistAsync(MusicServicePlaylistReference playlist)
        {
            using (var conn = await DatabaseHandler.GetOpenConnectionAsync())
            {
                var cmd = new MySql.Data.MySqlClient.MySqlCommand("DELETE FROM tblPlaylistIgnoredPlaylist WHERE PlaylistId=@playlistId AND MusicServiceId=@musicServiceId", conn);
                cmd.Parameters.AddWithValue("@playlistId", playlist.PlaylistId);
                cmd.Parameters.AddWithValue("@musicServiceId", playlist.MusicServiceId);
                await cmd.ExecuteNonQueryAsync();
            }
        }
    }
}
