/*
 * Builds a dated JSON export of Spotify playlists and their track URIs from the read-only MySQL
 * database and uploads it to an S3 bucket. ExecuteAsync loads the exportable playlists and
 * normalizes each URI. It then splits them into batches of 100 and fills each playlist's Tracks
 * from GetSpotifyTracksAsync. Finally it serializes the list to a file beside the executing
 * assembly, uploads that file and deletes it. Each batch writes only to its own playlist objects
 * and each track query opens its own connection, so batches share no mutable state apart from the
 * logger.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Amazon.S3;
using Amazon.S3.Transfer;
using MoreLinq;
using MySql.Data.MySqlClient;
using NLog;
using Newtonsoft.Json;
using Sony.Norraro.Contracts.Definitions;
using Sony.Norraro.Contracts.Entities;
using Sony.Norraro.Database;
using Sony.Norraro.Utility.Extensions;

namespace Sony.Norraro.Tasks.Tasks
{
    /// <summary>
    /// Uploads playlists to the MoodAgent bucket.
    /// </summary>
    public class UploadMoodagentPlaylistExportTask : IScheduledTask
    {
        /// <summary>
        /// Injected S3 client; the upload step wraps it in a TransferUtility instead of creating
        /// its own client.
        /// </summary>
        private readonly AmazonS3Client _s3Client;
        private readonly NLog.Logger _logger;

        public UploadMoodagentPlaylistExportTask(AmazonS3Client s3Client)
        {
            _s3Client = s3Client;
            this._logger = NLog.LogManager.GetLogger("UploadMoodagentPlaylistExportTask");
        }

        /// <summary>
        /// Run task.
        /// </summary>
        /// <param name="scheduledTaskLogId"></param>
        /// <returns></returns>
        public async Task<ScheduledTaskLog> ExecuteAsync(Guid scheduledTaskLogId)
        {
            this._logger.Debug("Get playlists");
            // Every playlist must be loaded before batching starts, because the batch count is
            // shown in the progress log.
            List<MoodAgentPlaylistExportItem> playlists = await this.GetPlaylistsToExportAsync();

            // Update PlaylistUris so they're in the correct format
            playlists.ForEach(p =>
            {
                // The normalized URI is both the query parameter sent by GetSpotifyTracksAsync and
                // the key read back from its result, so this must run before the track lookup.
                p.SpotifyUri = new SpotifyLink(p.SpotifyUri, true).Uri;
            });

            this._logger.Debug("Get tracks");
            // Batch(100) splits, for example, 250 playlists into batches of 100, 100 and 50, so
            // each track query carries at most 100 IN parameters. The cast binds the call to the
            // IEnumerable Batch extension.
            var batches = ((IEnumerable<MoodAgentPlaylistExportItem>)playlists).Batch(100).ToList();
            // Passes 5 along with the indexed batches to the ForEachAsync extension. The lambda
            // runs once for each batch.
            await batches.ItemIndex().ForEachAsync(5, async playlistBatch =>
            {
                this._logger.Debug($"Load tracks-batch {playlistBatch.Index}/{batches.Count}");
                List<MoodAgentPlaylistExportItem> playlistInBatch = playlistBatch.Item.ToList();
                var playlistTracks = await this.GetSpotifyTracksAsync(playlistInBatch.Select(p => p.SpotifyUri).ToList());
                foreach (var playlist in playlistInBatch)
                {
                    // A playlist with no track rows has no dictionary entry and keeps the empty
                    // Tracks list from its constructor.
                    var tracks = playlistTracks.GetValueOrDefault(playlist.SpotifyUri);
                    if (tracks != null)
                    {
                        // Distinct drops repeated track URIs but keeps their first-seen order, so
                        // a track listed twice appears once in the export.
                        playlist.Tracks = tracks.Distinct().ToList();
                    }
                }
            });

            // Save json to file.
            string folder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            // The sv-SE short date pattern gives a year-month-day name with hyphens, so one file
            // name exists per calendar day.
            string fileName = "NorraroPlaylistsExport-" + DateTime.Today.ToString("d", CultureInfo.GetCultureInfo("sv-SE")) + ".json";
            // The object key is the dated file name under a fixed prefix, so each day's upload
            // gets a new key.
            string s3Key = "playlistdatainput/" + fileName;
            string fullPath = Path.Combine(folder, fileName);

            this._logger.Debug("Filename is {0}", fileName);
            this._logger.Info("Playlists to include {0}", playlists.Count);
            FileInfo file = new FileInfo(fullPath);
            // Removes any leftover file with the same name so the serializer always starts from an
            // empty file.
            if (file.Exists)
            {
                file.Delete();
            }

            JsonSerializer serializer = new JsonSerializer();
            // The writer is disposed before the upload starts, which flushes the JSON to disk
            // first.
            using (JsonTextWriter writer = new JsonTextWriter(file.CreateText()))
            {
                serializer.Serialize(writer, playlists);
            }

            // Upload file to MoodAgent
            this._logger.Info("Starting upload to {0}", "filtrmoodagent");
            var transferUtility = new TransferUtility(this._s3Client);
            // BucketOwnerFullControl gives the bucket owner full control of the uploaded object.
            await transferUtility.UploadAsync(new TransferUtilityUploadRequest
            {
                BucketName = "filtrmoodagent",
                FilePath = file.FullName,
                Key = s3Key,
                CannedACL = S3CannedACL.BucketOwnerFullControl,
            });

            // Delete temp file to keep server storage happy.
            file.Delete();

            this._logger.Info("Done!");

            // No ScheduledTaskLog is built; the caller receives null.
            return null;
        }

        /// <summary>
        /// Returns one entry per non-removed Spotify playlist that has no matching row in the
        /// ignored-playlist table for the Spotify service. Followers falls back to 0 when no
        /// followers row joins.
        /// </summary>
        private async Task<List<MoodAgentPlaylistExportItem>> GetPlaylistsToExportAsync()
        {
            var playlists = new List<MoodAgentPlaylistExportItem>();

            using (MySqlConnection conn = await DatabaseHandler.GetOpenReadOnlyConnectionAsync())
            {
                // The LEFT JOIN on the ignore table combined with "ip.playlistId IS NULL" excludes
                // ignored playlists. GROUP BY p.playlistId collapses the extra rows that the joins
                // could otherwise produce for one playlist.
                var sql = new MySqlCommand("SELECT p.playlistUri, p.name, p.description, pf.Followers, ep.strSpotifyUri FROM tblSpotifyPlaylist AS p LEFT JOIN tblPlaylistIgnoredPlaylist AS ip ON ip.playlistId = p.playlistUri AND ip.musicServiceId = @spotifyMusicServiceId LEFT JOIN tblSpotifyPlaylistFollowers AS pf ON p.playlistId = pf.playlistId LEFT JOIN tblEditorialPlaylist AS ep ON ep.strSpotifyUri = p.playlistUri AND ep.blnSonyCreated = 1 AND ep.blnRemoved = 0 WHERE p.Removed = 0 AND ip.playlistId IS NULL GROUP BY p.playlistId ", conn);
                sql.Parameters.AddWithValue("@spotifyMusicServiceId", MusicService.Spotify);

                using (DbDataReader reader = await sql.ExecuteReaderAsync())
                {
                    while (await reader.ReadAsync())
                    {
                        string uri = reader.GetString("PlaylistUri");
                        string name = reader.GetString("name");
                        string description = reader.GetString("description");
                        long followers = reader.GetLongOrFallback("followers", 0);
                        string filLink = reader.GetString("strSpotifyUri");

                        playlists.Add(new MoodAgentPlaylistExportItem
                        {
                            SpotifyUri = uri,
                            Name = name,
                            Description = description,
                            Followers = followers,
                            IsNorraro = !string.IsNullOrWhiteSpace(filLink),
                        });
                    }
                }
            }

            return playlists;
        }

        /// <summary>
        /// Gets the track URIs of the given playlist URIs in one query. It returns a dictionary
        /// keyed by the playlistUri column, and playlists without tracks are absent from it.
        /// </summary>
        public async Task<Dictionary<string, List<string>>> GetSpotifyTracksAsync(List<string> playlistUris)
        {
            var playlistTracks = new Dictionary<string, List<string>>();
            using (MySqlConnection conn = await DatabaseHandler.GetOpenReadOnlyConnectionAsync())
            {
                // One named parameter per URI: three URIs give "IN
                // (@playlistUri0,@playlistUri1,@playlistUri2)", so the values are bound as
                // parameters instead of being spliced into the SQL text.
                var parameterNames = playlistUris.Select((p, index) => "@playlistUri" + index).ToList();
                string query = "" +
                    "SELECT p.playlistUri, pt.TrackId " +
                    "FROM tblSpotifyPlaylistTrackList2 AS pt " +
                    "INNER JOIN tblSpotifyPlaylist AS p ON pt.playlistId = p.playlistId " +
                    $"WHERE p.playlistUri IN ({string.Join(",", parameterNames)})";

                var selectCommand = new MySqlCommand(query, conn);
                for (int index = 0; index < playlistUris.Count; index++)
                {
                    selectCommand.Parameters.AddWithValue(parameterNames[index], playlistUris[index]);
                }

                var reader = await selectCommand.ExecuteReaderAsync();
                while (await reader.ReadAsync())
                {
                    var playlistUri = reader.GetString(0);
                    // Stored track IDs are converted to full track URIs through
                    // SpotifyLink.FromTrackId before they are grouped.
                    var trackUri = SpotifyLink.FromTrackId(reader.GetString(1)).Uri;
                    // Groups the rows by playlist URI: the first row for a playlist creates its
                    // list and later rows append to it in read order.
                    if (playlistTracks.ContainsKey(playlistUri))
                    {
                        playlistTracks[playlistUri].Add(trackUri);
                    }
                    else
                    {
                        playlistTracks.Add(playlistUri, new List<string>()
                        {
                            trackUri,
                        });
                    }
                }

                reader.Close();
            }

            return playlistTracks;
        }
    }

    /// <summary>
    /// The shape of one exported JSON entry. Newtonsoft serializes these properties with their
    /// names as written.
    /// </summary>
    public class MoodAgentPlaylistExportItem
    {
        public MoodAgentPlaylistExportItem()
        {
            // Starts Tracks as an empty list so a playlist with no track rows serializes as an
            // empty array rather than null.
            Tracks = new List<string>();
        }

        public string Name { get; set; }
        public string Description { get; set; }
        public string SpotifyUri { get; set; }
        public long? Followers { get; set; }
        public List<string> Tracks { get; set; }
        public bool IsNorraro { get; set; }
    }
}
