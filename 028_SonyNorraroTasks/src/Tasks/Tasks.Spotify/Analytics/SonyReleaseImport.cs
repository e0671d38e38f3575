/*
 * Imports new-release listings from a storage bucket into the database in two separate flows. The
 * UPC flow lists objects under an incoming folder and handles them one at a time: it parses each
 * file into rows, bulk-inserts one album per distinct UPC and country code, then moves the file to
 * a processed folder. The ISRC flow parses every incoming file first and flattens each release
 * into one line per region in a local pipe-separated file. It then bulk-loads that file into a
 * MySQL table, replacing conflicting rows, deletes the local file, and only then moves the source
 * objects. Each flow builds its own ReleaseImportSettings inside ExecuteAsync to pick its bucket,
 * folders and name.
 */
using Flurl;
using NLog;
using PetaPoco.Business;
using Sony.Norraro.Contracts.Entities;
using Sony.Norraro.Core.Factory;
using Sony.Norraro.Database;
using MySql.Data.MySqlClient;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Polly;
using System.Collections.Concurrent;

namespace Sony.Norraro.Tasks.Tasks.SonyReleases
{
    /// <summary>
    /// Per-source configuration for both flows. The UPC flow leaves IsrcBucket unset and reads only
    /// UpcBucket, while the ISRC flow uses IsrcBucket for listing, reading and moving files.
    /// </summary>
    public class ReleaseImportSettings
    {
        public Contracts.Definitions.SpotifyAnalyticsAccount SpotifyAnalyticsAccount { get; set; }
        public string IsrcBucket { get; set; }
        public string UpcBucket { get; set; }
        public string IncomingFolder { get; set; }
        public string ProcessedFolder { get; set; }
        public string Name { get; set; }
    }

    /// <summary>
    /// Files are saved and moved one by one, so if an exception stops the loop, earlier files are
    /// already in the processed folder and later ones stay under the incoming folder for the next
    /// listing.
    /// </summary>
    public class DalrefenReleaseImport
    {
        #region Fields

        private readonly StorageFactory _storageFactory;
        private readonly SonyReleaseParser _sonyReleaseParser;

        #endregion

        #region Constructors

        public DalrefenReleaseImport(StorageFactory storageFactory, SonyReleaseParser sonyReleaseParser)
        {
            _storageFactory = storageFactory;
            _sonyReleaseParser = sonyReleaseParser;
        }

        #endregion

        #region Public Methods

        public async Task ExecuteAsync()
        {
            var dalrefenSettingns = new ReleaseImportSettings
            {
                Name = "DALREFEN",
                UpcBucket = "norraro-new-releases-upc",
                IncomingFolder = "dalrefen-incoming/",
                ProcessedFolder = "dalrefen-processed/",
                SpotifyAnalyticsAccount = Contracts.Definitions.SpotifyAnalyticsAccount.SonyMusicEntertainmentJapan
            };
            var filesToProcess = await GetUpcFilesToProcessAsync(dalrefenSettingns);
            foreach (var file in filesToProcess)
            {
                var fileStream = _storageFactory.GetObject(file, dalrefenSettingns.UpcBucket);
                var fileRows = _sonyReleaseParser.ParseDalrefenUpcReleaseFile(fileStream);
                // Saving comes before the move, so a file whose insert throws is never moved out
                // of the incoming folder.
                await SaveUpcAlbumsAsync(fileRows);
                await MarkUpcFileAsProcessedAsync(dalrefenSettingns, file);
            }
        }
        #endregion

        #region Private Methods
        /// <summary>
        /// A move is done as copy then delete. The destination keeps only the last key segment,
        /// e.g. "dalrefen-incoming/a.csv" becomes "dalrefen-processed/a.csv", so files with the
        /// same name from different subfolders would land on the same key.
        /// </summary>
        private async Task MarkUpcFileAsProcessedAsync(ReleaseImportSettings releaseImportSetting, string filePath)
        {
            var destinationPath = Url.Combine(releaseImportSetting.ProcessedFolder, filePath.Split('/').Last());
            await _storageFactory.CopyObjectAsync(releaseImportSetting.UpcBucket, filePath, destinationPath);
            await _storageFactory.DeleteObjectAsync(releaseImportSetting.UpcBucket, filePath);
        }

        private async Task SaveUpcAlbumsAsync(IEnumerable<DalrefenUpcReleaseRow> fileAlbums)
        {
            // Grouping collapses duplicate rows so each UPC and country pair yields one album.
            // MusicService is a constant in the key, so it never splits a group. For example, rows
            // (U1,SE), (U1,SE) and (U1,NO) give two albums.
            var upcAlbums = fileAlbums
                .GroupBy(p => new { p.Upc, p.CountryCode, MusicService = Contracts.Definitions.MusicService.Spotify })
                .Select(upcGroup => new UpcAlbum
                {
                    UPC = upcGroup.Key.Upc,
                    Region = upcGroup.Key.CountryCode,
                    MusicServiceId = upcGroup.Key.MusicService,
                    ReleaseTypeId = 3
                } 
                );

            // The grouped query is lazy and is only enumerated when the bulk insert walks it.
            await PetaPocoRepository.Instance.BulkInsertAsync(upcAlbums);
        }
        
        private async Task<IEnumerable<string>> GetUpcFilesToProcessAsync(ReleaseImportSettings settings)
        {
            var path = settings.IncomingFolder;
            return await _storageFactory.GetObjectsAsync(settings.UpcBucket, path);
        }

        #endregion
    }

    public class SonyIsrcReleaseImport
    {
        #region Fields

        private readonly StorageFactory _storageFactory;
        private readonly SonyReleaseParser _sonyReleaseParser;
        private Logger _logger;
        /// <summary>
        /// Used both to join fields in the local file and as the bulk loader's FieldTerminator, so
        /// the writer and the loader stay in step from this one value.
        /// </summary>
        private const string _FieldTerminator = "|";
        #endregion

        #region Constructors

        public SonyIsrcReleaseImport(StorageFactory storageFactory, SonyReleaseParser sonyReleaseParser)
        {
            _storageFactory = storageFactory;
            _sonyReleaseParser = sonyReleaseParser;
            _logger = LogManager.GetLogger("ImportNewSonyReleasesTask");
        }

        #endregion

        #region Public Methods

        public async Task ExecuteAsync()
        {
            var sonySettings = new ReleaseImportSettings
            {
                Name = "Sony",
                IsrcBucket = "norraro-new-releases",
                UpcBucket = "norraro-new-releases-upc",
                IncomingFolder = "incoming/",
                ProcessedFolder = "processed/",
                SpotifyAnalyticsAccount = Contracts.Definitions.SpotifyAnalyticsAccount.Sony
            };

            _logger.Debug("Begin ImportISRCReleaseFilesAsync for Sony");
            await ImportIsrcReleaseFilesAsync(sonySettings);
            _logger.Debug("Done ImportISRCReleaseFilesAsync for Sony");
        }

        #endregion

        #region Private Methods

        private async Task ImportIsrcReleaseFilesAsync(ReleaseImportSettings releaseImportSetting)
        {
            var s3Paths = await GetIsrcFilesToProcessAsync(releaseImportSetting);
            // Nothing is written or moved when the folder is empty. When files exist but parse to
            // no releases, they also stay in the incoming folder.
            if (s3Paths.Any())
            {
                var releases = await GetIsrcReleasesToImportAsync(releaseImportSetting, s3Paths);
                if (releases.Any())
                {
                    var filepath = await SaveIsrcReleasesToFileAsync(releaseImportSetting, releases);
                    await BulkAddIsrcReleaseDataAsync(filepath);
                    // Deleted only after the load returns. If the load throws, the local file is
                    // kept and no source object is moved.
                    File.Delete(filepath);
                    // Source files are moved only after all their rows are loaded, so one batch is
                    // either fully loaded and moved or left for a rerun.
                    await MarkIsrcFilesAsProcessedAsync(releaseImportSetting, s3Paths);
                }
            }
        }

        private async Task<List<string>> GetIsrcFilesToProcessAsync(ReleaseImportSettings releaseImportSetting)
        {
            var path = releaseImportSetting.IncomingFolder;
            return await _storageFactory.GetObjectsAsync(releaseImportSetting.IsrcBucket, path);

        }

        /// <summary>
        /// Every file's releases are gathered in memory before anything is written, in the order
        /// the listing returned the files.
        /// </summary>
        private async Task<List<SonyRelease>> GetIsrcReleasesToImportAsync(ReleaseImportSettings releaseImportSetting, List<string> files)
        {
            var releases = new List<SonyRelease>();
            foreach (string bucketObject in files)
            {
                var fileStream = await _storageFactory.GetObjectAsync(bucketObject, releaseImportSetting.IsrcBucket);
                releases.AddRange(_sonyReleaseParser.ParseIsrcReleaseFile(fileStream));
            }
            return releases;
        }

        private async Task<string> SaveIsrcReleasesToFileAsync(ReleaseImportSettings releaseImportSetting, List<SonyRelease> releases)
        {
            // The work directory is a fixed absolute path and is created on first use.
            if (!Directory.Exists("/ImportSonyReleases/"))
            {
                Directory.CreateDirectory("/ImportSonyReleases/");
            }

            // The name is built from the settings Name and a minute-precision timestamp, e.g. Name
            // "X" gives "/ImportSonyReleases/X-yyyy-MM-dd-HH-mm.csv". Two runs in the same minute
            // therefore reuse one path.
            var filePath = "/ImportSonyReleases/" + releaseImportSetting.Name + "-"
                + DateTime.Now.ToString("yyyy-MM-dd-HH-mm", CultureInfo.InvariantCulture) + ".csv";

            using (var saveFile = File.Open(filePath, FileMode.OpenOrCreate))
            using (var fileWriter = new StreamWriter(saveFile))
            {
                // Flattens each release into one record per region. For example, ISRC A with
                // regions [SE, NO] becomes the lines "A|SE" and "A|NO". A release with no regions
                // writes nothing.
                var recordsInFile = releases.SelectMany(
                    r => r.Regions,
                    (release, s) => new { release.Isrc, Region = s });
                foreach (var r in recordsInFile)
                {
                    var line = string.Join(_FieldTerminator, r.Isrc, r.Region);
                    await fileWriter.WriteLineAsync(line);
                }
            }

            return filePath;
        }

        private async Task MarkIsrcFilesAsProcessedAsync(ReleaseImportSettings releaseImportSetting, List<string> filepaths)
        {
            foreach (string filePath in filepaths)
            {
                // Same copy-then-delete move as the UPC flow, applied to each listed file in turn
                // after the whole batch was loaded.
                var destinationPath = Url.Combine(releaseImportSetting.ProcessedFolder, filePath.Split('/').Last());

                await _storageFactory.CopyObjectAsync(releaseImportSetting.IsrcBucket, filePath, destinationPath);
                await _storageFactory.DeleteObjectAsync(releaseImportSetting.IsrcBucket, filePath);
            }
        }

        private async Task BulkAddIsrcReleaseDataAsync(string filePath)
        {
            using (var conn = await DatabaseHandler.GetOpenConnectionAsync())
            {
                // Local makes the client send the file from this machine. LineTerminator matches
                // the StreamWriter default newline used by WriteLineAsync. No column list is set,
                // so the two fields fill the table's columns in order. Replace overwrites rows
                // that clash on a unique key instead of failing.
                var bulk = new MySqlBulkLoader(conn)
                {
                    Local = true,
                    FileName = filePath,
                    TableName = "tblSonyRelease",
                    FieldTerminator = _FieldTerminator,
                    LineTerminator = Environment.NewLine,
                    ConflictOption = MySqlBulkLoaderConflictOption.Replace
                };
                await bulk.LoadAsync();
            }
        }
        #endregion
    }
}
