/*
 * Exports two JSON files to an S3 bucket: every Spotify playlist that is neither removed nor
 * ignored, with its follower count, and the buzz users with their category names. ExecuteAsync
 * builds both JSON strings first and writes them to dated files in a "filtrexport" folder next to
 * the executing assembly. It then uploads both files under fixed keys with a client built from the
 * injected bucket reference, and deletes the local copies. Both documents use camel-case property
 * names and indented formatting.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Amazon;
using Amazon.S3;
using Amazon.S3.Transfer;
using MoreLinq;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using Sony.Norraro.Buzz;
using Sony.Norraro.Contracts.Definitions;
using Sony.Norraro.Contracts.Entities;
using Sony.Norraro.Core.EditorialPlaylists;
using Sony.Norraro.Database;
// ReSharper disable StringLiteralTypo

using Sony.Norraro.Contracts.Entities.Buzz;
using Sony.Norraro.Utility.Extensions;

namespace Sony.Norraro.Tasks.Tasks
{
    /// <summary>
    /// Uploads playlists and buzz users to an AWS bucket.
    /// </summary>
    public class UploadPlaylistsAndUsers : IScheduledTask
    {
        private readonly EditorialPlaylistManager _editorialPlaylistManager;
        private readonly BuzzAccountManager _buzzAccountManager;
        private readonly NLog.Logger _logger;
        /// <summary>
        /// Supplies the access key, secret key, bucket and path for the S3 upload.
        /// </summary>
        private readonly S3BucketReference _bucketReference;

        public UploadPlaylistsAndUsers(EditorialPlaylistManager editorialPlaylistManager, BuzzAccountManager buzzAccountManager, S3BucketReference bucketReference)
        {
            _editorialPlaylistManager = editorialPlaylistManager;
            _buzzAccountManager = buzzAccountManager;
            _bucketReference = bucketReference;

            this._logger = NLog.LogManager.GetLogger("UploadPlaylistsAndUsers");
        }

        /// <summary>
        /// Run task.
        /// </summary>
        /// <param name="scheduledTaskLogId"></param>
        /// <returns></returns>
        public async Task<ScheduledTaskLog> ExecuteAsync(Guid scheduledTaskLogId)
        {
            string playlistJson = await this.GetAllPlaylistsJsonAsync();
            string usersJson = await this.GetBuzzUsersJsonAsync();

            // Save json to file(s).
            string folder = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "filtrexport");
            // The sv-SE short date pattern gives year-month-day local file names. The upload keys
            // below are fixed, though, so the date affects only the temporary files.
            string playlistFile = "PlaylistsExport-" + DateTime.Today.ToString("d", CultureInfo.GetCultureInfo("sv-SE")) + ".json";
            string buzzUsersFile = "AllSpotifyBuzzUsers-" + DateTime.Today.ToString("d", CultureInfo.GetCultureInfo("sv-SE")) + ".json";

            string playlistFilePath = Path.Combine(folder, playlistFile);
            string buzzUsersFilePath = Path.Combine(folder, buzzUsersFile);

            // The export folder may not exist on first run, and the writes below need it.
            if (!new DirectoryInfo(folder).Exists)
            {
                Directory.CreateDirectory(folder);
            }

            FileInfo playlistFileInfo = await WriteToFileAsync(playlistFilePath, playlistJson);
            FileInfo usersFileInfo = await WriteToFileAsync(buzzUsersFilePath, usersJson);

            // Upload file(s)
            var client = new AmazonS3Client(this._bucketReference.AccessKey, this._bucketReference.SecretKey, RegionEndpoint.USEast1);

            var transferUtility = new TransferUtility(client);
            await transferUtility.UploadAsync(new TransferUtilityUploadRequest
            {
                BucketName = this._bucketReference.Bucket + "/" + this._bucketReference.BucketPath,
                FilePath = playlistFileInfo.FullName,
                Key = $"AllSpotifyPlaylistExport.json",
                CannedACL = S3CannedACL.BucketOwnerFullControl,
            });

            await transferUtility.UploadAsync(new TransferUtilityUploadRequest
            {
                BucketName = this._bucketReference.Bucket + "/" + this._bucketReference.BucketPath,
                FilePath = usersFileInfo.FullName,
                Key = $"AllSpotifyBuzzUsers.json",
                CannedACL = S3CannedACL.BucketOwnerFullControl,
            });

            // Delete temp file to keep server storage happy.
            playlistFileInfo.Delete();
            usersFileInfo.Delete();

            this._logger.Info("Done!");

            return null;
        }

        /// <summary>
        /// Writes the JSON to filePath and returns a FileInfo for it, for the later upload and
        /// delete.
        /// </summary>
        private static async Task<FileInfo> WriteToFileAsync(string filePath, string json)
        {
            FileInfo file = new FileInfo(filePath);
            // The delete is needed because FileMode.OpenOrCreate does not truncate. Without it, a
            // shorter new export would leave the tail of the old file after the JSON.
            if (file.Exists)
            {
                file.Delete();
            }

            using (FileStream saveFile = File.Open(filePath, FileMode.OpenOrCreate))
            {
                using (StreamWriter fileWriter = new StreamWriter(saveFile))
                {
                    await fileWriter.WriteAsync(json);
                }
            }

            return file;
        }

        /// <summary>
        /// Get all buzz users as a json blob.
        /// </summary>
        /// <returns></returns>
        private async Task<string> GetBuzzUsersJsonAsync()
        {
            // Lookup from category ID to name. ToDictionary throws if two categories share an ID.
            Dictionary<int, string> buzzCategories = this._buzzAccountManager.GetBuzzCategories().ToDictionary(c => c.ID, c => c.Name);

            var users = (await _buzzAccountManager.GetBuzzUsersAsync())
                .DistinctBy(u => new{u.Username, u.ServiceType})
                .Select(p =>
                    new CustomUserViewModel
                    {
                        Username = p.Username,
                        DisplayName = p.DisplayName,
                        BuzzCategory = p.BuzzCategoryId != null && buzzCategories.ContainsKey(p.BuzzCategoryId.Value) ? buzzCategories[p.BuzzCategoryId.Value] : null,
                        Country = p.CountryCode,
                    });

            string json = JsonConvert.SerializeObject(users, new JsonSerializerSettings
            {
                ContractResolver = new CamelCasePropertyNamesContractResolver(),
                Formatting = Formatting.Indented,
            });

            // users is a deferred query, so Count() runs it again, including the DistinctBy, just
            // to log the total.
            this._logger.Info("Got {0} users.", users.Count());
            return json;
        }

        /// <summary>
        /// Get all playlists as a json blob.
        /// </summary>
        /// <returns></returns>
        private async Task<string> GetAllPlaylistsJsonAsync()
        {
            var playlists = new List<CustomPlaylistViewModel>();

            using (MySqlConnection conn = await DatabaseHandler.GetOpenReadOnlyConnectionAsync())
            {
                // The LEFT JOIN on the ignore table combined with "ip.playlistId IS NULL" excludes
                // ignored playlists. ORDER BY playlistUri gives the entries a stable order between
                // runs.
                var sql = new MySqlCommand("SELECT p.playlistUri, p.name, pf.followers FROM tblSpotifyPlaylist AS p LEFT JOIN tblPlaylistIgnoredPlaylist AS ip ON p.playlistUri=ip.playlistId AND ip.MusicServiceId=@spotifyServiceId LEFT JOIN tblSpotifyPlaylistFollowers AS pf ON pf.playlistId = p.playlistId WHERE p.removed = 0 AND ip.playlistId IS NULL ORDER BY p.playlistUri", conn);
                sql.Parameters.AddWithValue("@spotifyServiceId", MusicService.Spotify);

                using (DbDataReader reader = await sql.ExecuteReaderAsync())
                {
                    while (await reader.ReadAsync())
                    {
                        string uri = reader.GetString("playlistUri");
                        string name = reader.GetString("name");
                        // Playlists without a followers row get 0 instead of a database null.
                        long followers = reader.GetLongOrFallback("followers", 0);

                        playlists.Add(new CustomPlaylistViewModel
                        {
                            Uri = uri,
                            PlaylistDisplayName = name,
                            Followers = followers,
                        });
                    }
                }
            }

            string json = JsonConvert.SerializeObject(playlists, new JsonSerializerSettings
            {
                ContractResolver = new CamelCasePropertyNamesContractResolver(),
                Formatting = Formatting.Indented,
            });

            this._logger.Info("Got {0} playlists.", playlists.Count);
            return json;
        }

        /// <summary>
        /// One playlist entry. The camel-case resolver writes it as uri, playlistDisplayName and
        /// followers.
        /// </summary>
        private class CustomPlaylistViewModel
        {
            public string Uri { get; set; }
            public string PlaylistDisplayName { get; set; }
            public long Followers { get; set; }
        }

        /// <summary>
        /// One user entry, written as username, displayName, buzzCategory and country.
        /// </summary>
        private class CustomUserViewModel
        {
            public string Username { get; set; }
            public string DisplayName { get; set; }
            public string BuzzCategory { get; set; }
            public string Country { get; set; }
        }
    }
}
