/*
 * Imports weekly Spotify top-list spreadsheets from object storage into the database. ExecuteAsync
 * lists files under incoming/ and keeps those whose file name parses as a date and whose workbook
 * has every required tab. For each such file, ImportFileData reads tracks, artists, albums and
 * playlists, each from a per-country sheet and a global sheet, and bulk-loads each kind in turn.
 * The file is then moved to processed/. The reader methods share the open SLDocument: each one
 * selects its worksheet before calling GetRowStringData, which reads whatever sheet is currently
 * selected.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using DocumentFormat.OpenXml.Spreadsheet;
using Flurl;
using MySql.Data.MySqlClient;
using NLog;
using PetaPoco.Business;
using Sony.Norraro.Core.Factory;
using Sony.Norraro.Core.SpotifyWeekly;
using Sony.Norraro.Utility;
using SpreadsheetLight;

namespace Sony.Norraro.Tasks.Tasks.Spotify
{
    /// <summary>
    /// Scheduled task that turns one workbook per week into rows of the four top-list types, all
    /// stamped with the date taken from the file name.
    /// </summary>
    public class SpotifyWeeklyTopListTask : IScheduledTask
    {
        private SpotifyWeeklyManager _spotifyWeeklyManager;
        private readonly StorageFactory _storageFactory;
        private readonly Logger _logger;

        /// <summary>
        /// Captures the text after the last colon up to the end of the string, used to derive a
        /// playlist id from a URI, e.g. "a:b:xyz" gives "xyz"; a string with no colon matches
        /// whole.
        /// </summary>
        private const string pattern = @"[^:]+$";
        /// <summary>
        /// Country value written on rows from the global sheets, so global and per-country rows
        /// share one shape and can be merged into one import.
        /// </summary>
        private const string _GlobalCountryName = "Global";
        private const string _TopTracksPerCountryTab = "Top tracks per country";
        private const string _TopArtistsPerCountryTab = "Top artists per country";
        private const string _TopAlbumsPerCountryTab = "Top albums per country";
        private const string _TopPlaylistsPerCountryTab = "Top playlists per country";
        private const string _TopArtistsGlobalTab = "Top artists global";
        private const string _TopAlbumsGlobalTab = "Top albums global";
        private const string _TopPlaylistsGlobalTab = "Top playlists global";
        /// <summary>
        /// Fixed culture for parsing percentage text, so "." is read as the decimal separator
        /// whatever the server culture is.
        /// </summary>
        private readonly System.Globalization.CultureInfo _excelDoubleCulture =
            System.Globalization.CultureInfo.GetCultureInfo("en-US");


        public SpotifyWeeklyTopListTask(StorageFactory storageFactory,SpotifyWeeklyManager spotifyWeeklyManager)
        {
            _storageFactory = storageFactory;
            _spotifyWeeklyManager = spotifyWeeklyManager;
            _logger = LogManager.GetLogger("SpotifyWeeklyTopListTask");
        }

        /// <summary>
        /// A file that fails the date or tab check is skipped with a debug log and left in
        /// incoming/, so it is looked at again on every run. If reading or importing throws, the
        /// file is not moved either.
        /// </summary>
        public async Task<ScheduledTaskLog> ExecuteAsync(Guid scheduledTaskLogId)
        {
            _logger.Debug($"Checking for files in bucket example-spotify-top-reports and folder incoming/");

            List<string> incomingFiles =
                await _storageFactory.GetObjectsAsync("example-spotify-top-reports", "incoming/");

            _logger.Debug($"Found {incomingFiles.Count} files");

            foreach (var file in incomingFiles)
            {
                DateTime date;

                // The date comes only from the file name without folder or extension, parsed with
                // the current culture, e.g. "incoming/name.xlsx" is tried as "name".
                if (!DateTime.TryParse(Path.GetFileNameWithoutExtension(file), out date))
                {
                    _logger.Debug($"Ignoring file {file}, could not read date from filename");
                    continue;
                }

                _logger.Debug($"Begin reading {file}");

                // The stream is opened as a workbook before validation because the tab check needs
                // the worksheet names.
                var stream = _storageFactory.GetObject(file, "example-spotify-top-reports");

                _logger.Debug($"Begin opening {file} as excel document");
                var doc = new SLDocument(stream);
                _logger.Debug($"Opened excel document for date {date}");

                if (!IsValidDocument(doc))
                {
                    _logger.Debug($"Ignoring file {file} because it didn't appear to be a valid file");
                    continue;
                }

                // The import runs before the move, so a file only reaches processed/ after all
                // four bulk loads have completed.
                await ImportFileData(doc, date);
                _logger.Debug($"Done with {file}, moving to processed/");
                await MarkUpcFileAsProcessedAsync("example-spotify-top-reports", "processed/", file);
            }

            return null;
        }

        /// <summary>
        /// Each of the four kinds follows the same steps: read the per-country sheet, read the
        /// global sheet, merge them, then bulk-load. The order matters only for logging. Each read
        /// selects its own worksheet, so the calls can't be interleaved with another reader on the
        /// same document.
        /// </summary>
        private async Task ImportFileData(SLDocument doc, DateTime date)
        {
            _logger.Debug($"Begin reading top tracks");

            var perCountryTracks = GetTopTracksPerCountry(doc, date);
            var globalTracks = GetTopTracksGlobal(doc, date);

            // Union merges the two lists and drops items that the element type's default equality
            // treats as equal.
            var tracks = perCountryTracks.Union(globalTracks).ToList();

            _logger.Debug($"Begin importing top tracks");
            // Ignore is passed to the bulk loader so that rows conflicting with existing unique
            // keys are skipped rather than failing the load. Re-importing the same week should
            // then add nothing new.
            await PetaPocoRepository.Instance.ImportBulkFileLoaderAsync(tracks, MySqlBulkLoaderConflictOption.Ignore);
            _logger.Debug($"Done importing top tracks");

            _logger.Debug($"Begin reading top artists");

            var perCountryArtists = GetTopArtistsPerCountry(doc, date);
            var globalArtists = GetTopArtistsGlobal(doc, date);

            var artists = perCountryArtists.Union(globalArtists).ToList();

            _logger.Debug($"Begin importing top artists");
            await PetaPocoRepository.Instance.ImportBulkFileLoaderAsync(artists, MySqlBulkLoaderConflictOption.Ignore);
            _logger.Debug($"Done importing top artists");

            _logger.Debug($"Begin reading top albums");

            var perCountryAlbums = GetTopAlbumsPerCountry(doc, date);
            var globalAlbums = GetTopAlbumsGlobal(doc, date);

            var albums = perCountryAlbums.Union(globalAlbums).ToList();

            _logger.Debug($"Begin importing top albums");
            await PetaPocoRepository.Instance.ImportBulkFileLoaderAsync(albums, MySqlBulkLoaderConflictOption.Ignore);
            _logger.Debug($"Done importing top albums");

            _logger.Debug($"Begin reading top playlists");

            var perCountryPlaylists = GetTopPlaylistsPerCountry(doc, date);
            var globalPlaylists = GetTopPlaylistsGlobal(doc, date);

            var playlists = perCountryPlaylists.Union(globalPlaylists).ToList();

            _logger.Debug($"Begin importing top playlists");
            await PetaPocoRepository.Instance.ImportBulkFileLoaderAsync(playlists, MySqlBulkLoaderConflictOption.Ignore);
            _logger.Debug($"Done importing top playlists");
        }

        /// <summary>
        /// Passes only when all seven listed tab names are present. Extra tabs are allowed.
        /// Intersect compares names exactly and case-sensitively and yields distinct names, so the
        /// count equals seven only when each required name appears.
        /// </summary>
        private bool IsValidDocument(SLDocument doc)
        {
            var tabNames = doc.GetWorksheetNames();

            var requiredTabNames = new List<string>
            {
                _TopTracksPerCountryTab,
                _TopArtistsPerCountryTab,
                _TopAlbumsPerCountryTab,
                _TopPlaylistsPerCountryTab,
                _TopArtistsGlobalTab,
                _TopAlbumsGlobalTab,
                _TopPlaylistsGlobalTab,
            };

            if (tabNames.Intersect(requiredTabNames).Count() != requiredTabNames.Count)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Moves by copy then delete, e.g. "incoming/name.xlsx" becomes "processed/name.xlsx",
        /// keeping only the last path segment. If the copy throws, the delete never runs and the
        /// original stays in incoming/.
        /// </summary>
        private async Task MarkUpcFileAsProcessedAsync(string bucketName, string processedFolder, string filePath)
        {
            string newPath = Url.Combine(processedFolder, filePath.Split('/').Last());
            await _storageFactory.CopyObjectAsync(bucketName, filePath, newPath);
            await _storageFactory.DeleteObjectAsync(bucketName, filePath);
        }

        /// <summary>
        /// Global sheet layout is name, artists, rank, movement. Fields this sheet has no column
        /// for are set to null or zero explicitly.
        /// </summary>
        private IEnumerable<SpotifyTopTrack> GetTopTracksGlobal(SLDocument doc, DateTime date)
        {
            doc.SelectWorksheet("Top tracks global");

            var output = new List<SpotifyTopTrack>();

            foreach (var row in GetRowStringData(doc))
            {
                var element = new SpotifyTopTrack()
                {
                    Date = date,
                    Country = _GlobalCountryName,
                    TrackName = row.Cells.ElementAt(0),
                    MainArtists = row.Cells.ElementAt(1),
                    Uri = null,
                    Streams = 0,
                    Rank = Convert.ToInt32(row.Cells.ElementAt(2)),
                    Movement = row.Cells.ElementAt(3).ToIntOrDefault(),
                    StreamIncrease = null,
                    StreamPercentageIncrease = null
                };

                output.Add(element);
            }

            return output;
        }

        /// <summary>
        /// Strips "%" and parses with the en-US culture, e.g. "12.5%" gives 12.5. Null or
        /// whitespace gives null. Text that still fails to parse leaves temp at 0, so the result is
        /// 0 rather than null.
        /// </summary>
        private double? GetPercentageValue(string value)
        {
            if (!string.IsNullOrWhiteSpace(value))
            {
                value = value.Replace("%", string.Empty);

                double temp;
                double.TryParse(value, System.Globalization.NumberStyles.Any, _excelDoubleCulture, out temp);

                return temp;
            }

            return null;
        }

        /// <summary>
        /// Per-country track layout is country, track name, artists, rank, movement, read by
        /// position from the compacted cell list.
        /// </summary>
        private IEnumerable<SpotifyTopTrack> GetTopTracksPerCountry(SLDocument doc, DateTime date)
        {
            doc.SelectWorksheet(_TopTracksPerCountryTab);

            var output = new List<SpotifyTopTrack>();

            foreach (var row in GetRowStringData(doc))
            {
                var element = new SpotifyTopTrack()
                {
                    Date = date,
                    Country = row.Cells.ElementAt(0),
                    TrackName = row.Cells.ElementAt(1),
                    MainArtists = row.Cells.ElementAt(2),
                    Rank = Convert.ToInt32(row.Cells.ElementAt(3)),
                    Movement = row.Cells.ElementAt(4).ToIntOrDefault()
                };

                output.Add(element);
            }

            return output;
        }

        /// <summary>
        /// Per-country artist layout is country, artists, rank, movement.
        /// </summary>
        private IEnumerable<SpotifyTopArtist> GetTopArtistsPerCountry(SLDocument doc, DateTime date)
        {
            doc.SelectWorksheet(_TopArtistsPerCountryTab);

            var output = new List<SpotifyTopArtist>();

            foreach (var row in GetRowStringData(doc))
            {
                var element = new SpotifyTopArtist()
                {
                    Date = date,
                    Country = row.Cells.ElementAt(0),
                    MainArtists = row.Cells.ElementAt(1),
                    Rank = Convert.ToInt32(row.Cells.ElementAt(2)),
                    Movement = row.Cells.ElementAt(3).ToIntOrDefault()
                };

                output.Add(element);
            }

            return output;
        }

        /// <summary>
        /// Per-country album layout is country, album name, album artist, rank, movement.
        /// </summary>
        private IEnumerable<SpotifyTopAlbum> GetTopAlbumsPerCountry(SLDocument doc, DateTime date)
        {
            doc.SelectWorksheet(_TopAlbumsPerCountryTab);

            var output = new List<SpotifyTopAlbum>();

            foreach (var row in GetRowStringData(doc))
            {
                var element = new SpotifyTopAlbum()
                {
                    Date = date,
                    Country = row.Cells.ElementAt(0),
                    AlbumName = row.Cells.ElementAt(1),
                    AlbumArtist = row.Cells.ElementAt(2),
                    Rank = Convert.ToInt32(row.Cells.ElementAt(3)),
                    Movement = row.Cells.ElementAt(4).ToIntOrDefault()
                };

                output.Add(element);
            }

            return output;
        }

        /// <summary>
        /// Per-country playlist layout is country, name, URI, rank, movement. The id is cut from
        /// the URI in column 2 with the shared pattern. A URI ending in a colon, or an empty one,
        /// has no match and yields an empty id.
        /// </summary>
        private IEnumerable<SpotifyTopPlaylist> GetTopPlaylistsPerCountry(SLDocument doc, DateTime date)
        {
            var regex = new Regex(pattern);

            doc.SelectWorksheet(_TopPlaylistsPerCountryTab);

            var output = new List<SpotifyTopPlaylist>();

            foreach (var row in GetRowStringData(doc))
            {
                var element = new SpotifyTopPlaylist()
                {
                    Date = date,
                    Country = row.Cells.ElementAt(0),
                    PlaylistName = row.Cells.ElementAt(1),
                    PlaylistUri = row.Cells.ElementAt(2),
                    Rank = Convert.ToInt32(row.Cells.ElementAt(3)),
                    Movement = row.Cells.ElementAt(4).ToIntOrDefault(),
                    PlaylistId = regex.Match(row.Cells.ElementAt(2)).Value.ToString()
                };

                output.Add(element);
            }

            return output;
        }

        /// <summary>
        /// Global artist layout drops the country column, so every index is one lower than in the
        /// per-country sheet.
        /// </summary>
        private IEnumerable<SpotifyTopArtist> GetTopArtistsGlobal(SLDocument doc, DateTime date)
        {
            doc.SelectWorksheet(_TopArtistsGlobalTab);

            var output = new List<SpotifyTopArtist>();

            foreach (var row in GetRowStringData(doc))
            {
                var element = new SpotifyTopArtist()
                {
                    Date = date,
                    Country = _GlobalCountryName,
                    MainArtists = row.Cells.ElementAt(0),
                    Rank = Convert.ToInt32(row.Cells.ElementAt(1)),
                    Movement = row.Cells.ElementAt(2).ToIntOrDefault()
                };

                output.Add(element);
            }

            return output;
        }

        /// <summary>
        /// Global album layout is album name, album artist, rank, movement. Licensor is set to null
        /// because the sheet has no such column.
        /// </summary>
        private IEnumerable<SpotifyTopAlbum> GetTopAlbumsGlobal(SLDocument doc, DateTime date)
        {
            doc.SelectWorksheet(_TopAlbumsGlobalTab);

            var output = new List<SpotifyTopAlbum>();

            foreach (var row in GetRowStringData(doc))
            {
                var element = new SpotifyTopAlbum()
                {
                    Date = date,
                    Country = _GlobalCountryName,
                    Licensor = null,
                    AlbumName = row.Cells.ElementAt(0),
                    AlbumArtist = row.Cells.ElementAt(1),
                    Rank = Convert.ToInt32(row.Cells.ElementAt(2)),
                    Movement = row.Cells.ElementAt(3).ToIntOrDefault()
                };

                output.Add(element);
            }

            return output;
        }

        /// <summary>
        /// Global playlist layout is name, URI, rank, movement. The id is derived from the URI in
        /// column 1, the same way as for the per-country sheet.
        /// </summary>
        private IEnumerable<SpotifyTopPlaylist> GetTopPlaylistsGlobal(SLDocument doc, DateTime date)
        {
            var regex = new Regex(pattern);

            doc.SelectWorksheet(_TopPlaylistsGlobalTab);

            var output = new List<SpotifyTopPlaylist>();

            foreach (var row in GetRowStringData(doc))
            {
                var element = new SpotifyTopPlaylist()
                {
                    Date = date,
                    Country = _GlobalCountryName,
                    PlaylistName = row.Cells.ElementAt(0),
                    PlaylistUri = row.Cells.ElementAt(1),
                    Rank = Convert.ToInt32(row.Cells.ElementAt(2)),
                    Movement = row.Cells.ElementAt(3).ToIntOrDefault(),
                    PlaylistId = regex.Match(row.Cells.ElementAt(1)).Value.ToString()
                };

                output.Add(element);
            }

            return output;
        }
        /// <summary>
        /// Fills PlaylistId for stored playlists that lack one. The list from the manager is passed
        /// to Maybe.SplitList with 1000, and each group it returns becomes one string of
        /// semicolon-joined UPDATE statements sent in a single call. The id and URI are passed
        /// through MySqlHelper.EscapeString before being placed in double quotes.
        /// </summary>
        private async Task BackfillDataForPlaylistId()
        {
            var regex = new Regex(pattern);

            var playlistsToBackfill = Maybe.SplitList(_spotifyWeeklyManager.GetSpotifyPlaylistsWithNullId(), 1000);

            foreach (var playlists in playlistsToBackfill)
            {
                StringBuilder query = new StringBuilder();

                foreach (var playlist in playlists)
                {
                    // The id is set on the in-memory object as well as in the SQL text. Only the
                    // SQL string is passed to SetSpotifyPlaylistsId.
                    playlist.PlaylistId = regex.Match(playlist.PlaylistUri).Value.ToString();
                    query.Append("UPDATE tblSpotifyWeeklyTopPlaylist SET PlaylistId=\"" +
                        MySqlHelper.EscapeString(regex.Match(playlist.PlaylistUri).Value)
                        + "\" WHERE PlaylistUri=\"" +
                        MySqlHelper.EscapeString(playlist.PlaylistUri) + "\";");
                }

                string updateQuery = query.ToString();

                await _spotifyWeeklyManager.SetSpotifyPlaylistsId(updateQuery);
            }
        }

        /// <summary>
        /// Turns every row of the currently selected worksheet into a list of strings. Only
        /// shared-string, number and inline-string cells are added. Empty cells and cells of any
        /// other type are left out, so later cells move to lower positions and the fixed ElementAt
        /// indexes in the readers shift for that row.
        /// </summary>
        private static IEnumerable<Row> GetRowStringData(SLDocument doc, bool skipHeader = true)
        {
            var allData = doc.GetCells();
            var sharedStrings = doc.GetSharedStrings();

            var output = new List<Row>();

            foreach (var row in allData)
            {
                var rowItems = new List<string>();

                foreach (var cell in row.Value)
                {
                    if (cell.Value.DataType == CellValues.SharedString)
                    {
                        // For shared-string cells the numeric value is an index into the
                        // workbook's shared string table, e.g. 3 selects the fourth entry, which
                        // is converted to plain text.
                        int sharedStringKey = Convert.ToInt32(cell.Value.NumericValue);
                        string sharedString = sharedStrings.ElementAt(sharedStringKey).ToPlainString();
                        rowItems.Add(sharedString);
                    }
                    else if (cell.Value.DataType == CellValues.Number)
                    {
                        // Numbers are written with the invariant culture, so a rank of 12 becomes
                        // "12" and Convert.ToInt32 can read it back on any server culture.
                        rowItems.Add(cell.Value.NumericValue.ToString(System.Globalization.CultureInfo.InvariantCulture));
                    }
                    else if (cell.Value.DataType == CellValues.String)
                    {
                        rowItems.Add(cell.Value.CellText);
                    }
                }

                output.Add(new Row() { Cells = rowItems});
            }

            // first row is header
            if (skipHeader)
            {
                // Skip(1) drops the first row as returned by GetCells, so the header must be the
                // first populated row of the sheet.
                return output.Skip(1);
            }

            return output;
        }

        /// <summary>
        /// Holds one worksheet row as the ordered text of its kept cells. The readers index into
        /// Cells by column position.
        /// </summary>
        private class Row
        {
            public List<string> Cells { get; set; }
        }

    }
}
