/*
 * Imports Sony UPC update files from the incoming folder of a storage bucket and applies them to
 * the UPC tables. Each file's name must carry a timestamp, and files are handled one at a time
 * from oldest to newest. Each file's albums first get their labels mapped to ids and bulk-loaded
 * as UPC-to-label rows. Their region rows are then replaced per UPC inside a retried transaction.
 * A file is moved to the processed folder only after both steps finish, so an exception leaves it
 * and every later file in incoming for the next run.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using MoreLinq;
using MySql.Data.MySqlClient;
using NLog;
using Polly;
using Sony.Norraro.Contracts.Definitions;
using Sony.Norraro.Core;
using Sony.Norraro.Core.Factory;
using Sony.Norraro.Database;
using Sony.Norraro.Utility.Extensions;
using Flurl;

namespace Sony.Norraro.Tasks.Tasks.SonyReleases
{
    public class SonyUpcReleasesImport
    {
        private readonly StorageFactory _storageFactory;
        private readonly SonyReleaseParser _sonyReleaseParser;
        private readonly Logger _logger;
        /// <summary>
        /// Must match the "|" hardcoded in the line-building joins of both temp-file writers, or
        /// the bulk loaders split columns wrongly.
        /// </summary>
        private const string _FieldTerminator = "|";

        public SonyUpcReleasesImport(StorageFactory storageFactory, SonyReleaseParser sonyReleaseParser)
        {
            _storageFactory = storageFactory;
            _sonyReleaseParser = sonyReleaseParser;
            _logger = LogManager.GetLogger("ImportNewSonyReleasesTask");
        }

        /// <summary>
        /// Of these settings, only UpcBucket, IncomingFolder, ProcessedFolder and
        /// SpotifyAnalyticsAccount are read by the code below.
        /// </summary>
        public async Task ExecuteAsync()
        {
            var sonySettings = new ReleaseImportSettings
                                   {
                                       Name = "Sony",
                                       IsrcBucket = "norraro-new-releases",
                                       UpcBucket = "norraro-new-releases-upc",
                                       IncomingFolder = "incoming/",
                                       ProcessedFolder = "processed/",
                                       SpotifyAnalyticsAccount = SpotifyAnalyticsAccount.Sony
                                   };

            await ImportAlbumUpcsUpdatesAsync(sonySettings);
        }

        private async Task ImportAlbumUpcsUpdatesAsync(ReleaseImportSettings releaseImportSetting)
        {
            List<string> upcFiles = await GetUpcFilesToProcessAsync(releaseImportSetting);
            // Date is null when the name does not fit the expected timestamp pattern.
            var upcSourceFiles = upcFiles.Select(f => new {Filepath = f, Date = ParseDateFromUpcFilename(f)})
                                             .ToList();

            // These files are only logged and stay in incoming, so they are reported again on
            // every run.
            foreach (var upcSource in upcSourceFiles.Where(f => f.Date == null))
            {
                _logger.Warn("Could not parse date from file: " + upcSource.Filepath);
            }

            // Sorting oldest first matters because each file's delete-then-insert overwrites a
            // UPC's regions, so the newest file's data is what remains.
            var orderedUpcSourceFiles = upcSourceFiles.Where(f => f.Date != null)
                                                      .Where(f => !string.IsNullOrWhiteSpace(f.Filepath))
                                                      .OrderBy(f => f.Date);

            foreach (var upcSourceFile in orderedUpcSourceFiles)
            {
                var filePath = upcSourceFile.Filepath;

                // Files are fetched, parsed and saved strictly one after another, each awaited
                // before the next starts.
                Stream upcSourceFileSteam = _storageFactory.GetObject(filePath, releaseImportSetting.UpcBucket);
                List<SonyUpcAlbum> sonyAlbums = await _sonyReleaseParser.ParseSonyAlbumUpdateFileAsync(filePath, upcSourceFileSteam);
                await SaveUpcAlbumUpdatesAsync(releaseImportSetting, sonyAlbums);
                // Runs only after saving succeeds; if saving throws, this file stays in incoming.
                await MarkUpcFileAsProcessedAsync(releaseImportSetting, filePath);
            }
        }

        private async Task MarkUpcFileAsProcessedAsync(ReleaseImportSettings releaseImportSetting, string filePath)
        {
            // For example "incoming/a.csv" gives "a.csv", which Url.Combine turns into
            // "processed/a.csv" in the same bucket.
            var fileName = filePath.Split('/').Last();
            string newFilePath = Url.Combine(releaseImportSetting.ProcessedFolder, fileName);
            // The move is a copy followed by a delete. If the delete fails, the file exists in
            // both folders and is imported again on the next run.
            await _storageFactory.CopyObjectAsync(releaseImportSetting.UpcBucket, filePath, newFilePath);
            await _storageFactory.DeleteObjectAsync(releaseImportSetting.UpcBucket, filePath);
        }

        private DateTime? ParseDateFromUpcFilename(string filePath)
        {
            // Takes the name without folders or extension and strips the fixed prefix wherever it
            // occurs.
            string filename = Path.GetFileNameWithoutExtension(filePath);
            if (filename != null)
            {
                filename = filename.Replace("Norraro_Admin_New_Releases_", string.Empty);
                // Hyphens become spaces so the remainder matches the format exactly: six numeric
                // fields, year through seconds. Any extra text makes TryParseExact fail and the
                // method return null.
                filename = filename.Replace("-", " ");
                if (DateTime.TryParseExact(filename, "yyyy MM dd HH mm ss", CultureInfo.InvariantCulture,
                                           DateTimeStyles.None, out DateTime parsedDate))
                {
                    return parsedDate;
                }
            }

            return null;
        }

        /// <summary>
        /// Labels are saved before regions, and label ids come from the whole label table, not only
        /// this file's labels.
        /// </summary>
        private async Task SaveUpcAlbumUpdatesAsync(ReleaseImportSettings releaseImportSetting, List<SonyUpcAlbum> sonyAlbums)
        {
            // Blank labels are dropped, and Distinct compares case-sensitively, so differently
            // cased names count as separate labels.
            List<string> uniqueLabels = sonyAlbums.Select(a => a.Label).Where(l => !string.IsNullOrWhiteSpace(l)).Distinct().ToList();
            _logger.Debug($"Found {uniqueLabels.Count} Labels to map");

            Dictionary<string, int?> labelMapping = await CreateLabelMappingAsync(uniqueLabels);
            _logger.Debug($"Got label mapping for {labelMapping.Count} labels");
            await SaveUpcLabelAsync(sonyAlbums, labelMapping);

            // Grouping uses the album's own MusicService; the group key becomes MusicServiceId for
            // both the delete and the insert.
            var groupedMusicServices = sonyAlbums.GroupBy(p => p.MusicService);
            foreach (var musicService in groupedMusicServices)
            {
                // Services are awaited one after another. Within a service, each distinct UPC gets
                // its own connection and transaction.
                await musicService.GroupBy(a => a.UPC)
                                  .ForEachAsync(10, async upcGroup =>
                                  {
                                      string upc = upcGroup.Key;
                                      _logger.Debug($"Updating for UPC {upc}");

                                      // A retry re-runs the whole lambda on a new connection and
                                      // transaction, repeating both delete and insert from the
                                      // start. An uncommitted transaction is rolled back when
                                      // disposed.
                                      await FaultHandlingPolicy.MySqlRetryPolicyAsync.ExecuteAsync(async () =>
                                      {
                                          using (var conn = await DatabaseHandler.GetOpenConnectionAsync())
                                          using (MySqlTransaction tran = await conn.BeginTransactionAsync())
                                          {
                                              // Only rows matching this UPC, this music service
                                              // and the settings' analytics account as
                                              // ReleaseTypeId are removed. Rows for other services
                                              // or accounts are kept.
                                              using (var deleteCmd =
                                                  new MySqlCommand(
                                                      "DELETE FROM tblSonyUPCRegion WHERE Upc=@upc AND MusicServiceId=@musicServiceId AND ReleaseTypeId=@releaseTypeId",
                                                      conn, tran))
                                              {
                                                  deleteCmd.Parameters.AddWithValue("upc", upc);
                                                  deleteCmd.Parameters.AddWithValue("musicServiceId", (int) musicService.Key);
                                                  deleteCmd.Parameters.AddWithValue("releaseTypeId",
                                                                                    (int) releaseImportSetting.SpotifyAnalyticsAccount);
                                                  await deleteCmd.ExecuteNonQueryAsync();
                                              }

                                              // If any album in the group is revoked, only the
                                              // delete runs, so the UPC loses all its regions for
                                              // this service and account.
                                              if (upcGroup.Any(u => u.Revoked) == false)
                                              {
                                                  // save regions for upc if no release is revoked

                                                  List<SonyUpcRegion> uniqueRegion =
                                                      upcGroup.SelectMany(u => u.Regions).DistinctBy(u => u.Region).ToList();

                                                  // With no regions the committed result is just the
                                                  // delete.
                                                  if (uniqueRegion.Any())
                                                  {
                                                      // For example, three regions give "(@upc, @region0,
                                                      // @musicServiceId, @releaseTypeId0),(@upc, @region1,
                                                      // …),(@upc, @region2, …)". Upc and music service are
                                                      // shared parameters set once.
                                                      IEnumerable<string> insertValues =
                                                          uniqueRegion.Select((r, index) =>
                                                                                  $"(@upc, @region{index}, @musicServiceId, @releaseTypeId{index})");

                                                      string sqlInsertValue = "INSERT INTO tblSonyUPCRegion "
                                                                              + "(Upc, Region, MusicServiceId, ReleaseTypeId) VALUES "
                                                                              + string.Join(",", insertValues);

                                                      using (var deleteCmd = new MySqlCommand(sqlInsertValue, conn, tran))
                                                      {
                                                          deleteCmd.Parameters.AddWithValue("upc", upc);
                                                          deleteCmd.Parameters.AddWithValue("musicServiceId", (int) musicService.Key);
                                                          // Parameter suffixes come from the same list indices
                                                          // used to build the placeholders, so each region
                                                          // pairs with its own ReleaseType.
                                                          for (int index = 0; index < uniqueRegion.Count; index++)
                                                          {
                                                              deleteCmd.Parameters.AddWithValue("region" + index,
                                                                                                uniqueRegion[index].Region);
                                                              deleteCmd.Parameters.AddWithValue("releaseTypeId" + index,
                                                                                                (int) uniqueRegion[index].ReleaseType);
                                                          }

                                                          await deleteCmd.ExecuteNonQueryAsync();
                                                      }
                                                  }
                                              }

                                              // Delete and insert commit together, so readers
                                              // never see a UPC with its old regions removed but
                                              // new ones missing.
                                              tran.Commit();
                                          }
                                      });
                                  });
            }
        }

        [SuppressMessage("ReSharper", "UnusedMember.Local")]
        private async Task SaveUpcRegionDataAsync(List<SonyUpcAlbum> sonyAlbums)
        {
            // An empty list skips creating a file.
            if (sonyAlbums.Any() == false)
            {
                return;
            }

            _logger.Debug("Writing UPC Region data to file");
            var filename = await SaveAlbumToFileAsync(sonyAlbums);

            if (filename != null)
            {
                _logger.Debug("Importing UPC Region data to database");
                await BulkAddAlbumDataAsync(filename);
                // The temp file is deleted only after the load returns; if loading throws, the
                // file stays on disk.
                File.Delete(filename);
            }
        }

        private async Task<string> SaveAlbumToFileAsync(List<SonyUpcAlbum> albums)
        {
            // The folder is relative to the process's current working directory.
            if (Directory.Exists("ImportSonyReleases/") == false)
            {
                Directory.CreateDirectory("ImportSonyReleases/");
            }

            // The name has minute resolution, so two writes in the same minute use the same path
            // and the second overwrites the first.
            var partialFileName = $"albums-{DateTime.Now.ToString("yyyy-MM-dd-HH-mm", CultureInfo.InvariantCulture)}.csv";
            var filepath = Path.Combine("ImportSonyReleases/", partialFileName);

            // Writes one line per album-region pair as upc|region|musicService|releaseType, taking
            // the music service from the region rather than the album. With no column list set on
            // the loader, this order must match the table's column order.
            IEnumerable<string> lines = albums
                                        .SelectMany(r => r.Regions,
                                                    (release, s) => new {upc = release.UPC, RegionData = s})
                                        .Select(release =>
                                                    string.Join("|",
                                                                release.upc, release.RegionData.Region,
                                                                (int) release.RegionData.MusicService,
                                                                (int) release.RegionData.ReleaseType
                                                    )
                                        );

            // WriteAllLines ends lines with Environment.NewLine, which is what the loader's
            // LineTerminator expects.
            File.WriteAllLines(filepath, lines);

            return filepath;
        }

        private async Task BulkAddAlbumDataAsync(string filePath)
        {
            using (MySqlConnection conn = await DatabaseHandler.GetOpenConnectionAsync())
            {
                // Local = true makes the server read the file from this client machine. Ignore
                // skips rows that collide with an existing key.
                var bulkCopy = new MySqlBulkLoader(conn)
                                   {
                                       Local = true,
                                       FileName = filePath,
                                       TableName = "tblSonyUPCRegion",
                                       FieldTerminator = _FieldTerminator,
                                       LineTerminator = Environment.NewLine,
                                       ConflictOption = MySqlBulkLoaderConflictOption.Ignore
                                   };

                await bulkCopy.LoadAsync();
            }
        }

        private async Task BulkAddAlbumUPCLabelDataAsync(string filePath)
        {
            using (MySqlConnection conn = await DatabaseHandler.GetOpenConnectionAsync())
            {
                // Replace overwrites an existing row with the same key, so a UPC's label id is
                // updated to the latest file's value.
                var bulkCopy = new MySqlBulkLoader(conn)
                                   {
                                       Local = true,
                                       FileName = filePath,
                                       TableName = "tblSonyUPC",
                                       FieldTerminator = _FieldTerminator,
                                       LineTerminator = Environment.NewLine,
                                       ConflictOption = MySqlBulkLoaderConflictOption.Replace
                                   };

                await bulkCopy.LoadAsync();
            }
        }

        private async Task SaveUpcLabelAsync(List<SonyUpcAlbum> sonyAlbums,
                                             Dictionary<string, int?> labelMapping)
        {
            // An empty album list writes no file and loads nothing.
            if (sonyAlbums.Any() == false)
            {
                return;
            }

            _logger.Debug("Writing UPC label data to file");
            var filepath = await SaveUpcLabelFileAsync(sonyAlbums, labelMapping);

            if (filepath != null)
            {
                _logger.Debug("Importing UPC label data to database");
                await BulkAddAlbumUPCLabelDataAsync(filepath);
                File.Delete(filepath);
            }
        }

        private async Task<string> SaveUpcLabelFileAsync(List<SonyUpcAlbum> sonyAlbums,
                                                         Dictionary<string, int?> labelMapping)
        {
            if (Directory.Exists("ImportSonyReleases/") == false)
            {
                Directory.CreateDirectory("ImportSonyReleases/");
            }

            var partialFileName = $"upc-albums-{DateTime.Now.ToString("yyyy-MM-dd-HH-mm", CultureInfo.InvariantCulture)}.csv";
            var filepath = Path.Combine("ImportSonyReleases/", partialFileName);

            // Writes one line per UPC as upc|labelId. UPCs with no non-blank label, or whose label
            // has no id in the mapping, are left out.
            var lines = sonyAlbums
                        .GroupBy(a => a.UPC)
                        .Select(a => new {UPC = a.Key, LabelId = GetLabelId(labelMapping, a)})
                        .Where(a => a.LabelId != null)
                        .Select(album => string.Join("|", album.UPC, album.LabelId));

            File.WriteAllLines(filepath, lines);

            return filepath;
        }

        /// <summary>
        /// Returns the id of the group's first non-blank label; for labels null, " ", "A", "B" it
        /// looks up "A". A label missing from the mapping yields null.
        /// </summary>
        private int? GetLabelId(Dictionary<string, int?> labelMapping, IGrouping<string, SonyUpcAlbum> sonyUpcAlbums)
        {
            string label = sonyUpcAlbums.Select(p => p.Label)
                                        .FirstOrDefault(l => !string.IsNullOrWhiteSpace(l));

            if (string.IsNullOrWhiteSpace(label))
            {
                return null;
            }

            return labelMapping.GetValueOrDefault(label);
        }

        /// <summary>
        /// Inserts the given labels, skipping any the table's keys reject as duplicates. It then
        /// reads every label row into a name-to-id dictionary. Add throws if two rows share a
        /// LabelName.
        /// </summary>
        private async Task<Dictionary<string, int?>> CreateLabelMappingAsync(IEnumerable<string> uniqueLabels)
        {
            var mapping = new Dictionary<string, int?>();

            using (MySqlConnection conn = await DatabaseHandler.GetOpenConnectionAsync())
            {
                List<string> labels = uniqueLabels.ToList();
                // An empty list skips the insert, since "VALUES" with no tuples would be invalid
                // SQL; the full table is still read.
                if (labels.Any())
                {
                    var insertQuery = new MySqlCommand(
                        $"INSERT IGNORE INTO tblSonyUPCLabel (LabelName) VALUES {string.Join(",", labels.Select((l, index) => $"(@label{index})"))} ",
                        conn);
                    for (int index = 0; index < labels.Count; index++)
                    {
                        insertQuery.Parameters.AddWithValue("label" + index, labels[index]);
                    }

                    await insertQuery.ExecuteNonQueryAsync();
                }

                var labelMappingQuery = new MySqlCommand("SELECT Id, LabelName FROM tblSonyUPCLabel", conn);
                using (var reader = await labelMappingQuery.ExecuteReaderAsync())
                {
                    while (await reader.ReadAsync())
                    {
                        var id = reader.GetInt32("Id");
                        var labelName = reader.GetString("LabelName");
                        mapping.Add(labelName, id);
                    }

                    reader.Close();
                }
            }

            return mapping;
        }

        /// <summary>
        /// Returns the object keys found under the incoming folder prefix in the UPC bucket.
        /// </summary>
        private async Task<List<string>> GetUpcFilesToProcessAsync(ReleaseImportSettings releaseImportSetting)
        {
            var folder = releaseImportSetting.IncomingFolder;
            return await _storageFactory.GetObjectsAsync(releaseImportSetting.UpcBucket, folder);
        }
    }
}
