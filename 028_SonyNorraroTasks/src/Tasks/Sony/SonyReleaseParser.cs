/*
 * Turns Sony release spreadsheets (read with SpreadsheetLight) and tab-separated text (read with
 * CsvHelper) into album, release and row entities. The two album parsers load a workbook, skip the
 * first row of cells, and resolve each cell's text through the workbook's shared string table. For
 * every row with a non-blank UPC they build a SonyUpcAlbum whose comma-separated region list
 * becomes one SonyUpcRegion per region. Those two parsers log a failing row and move on instead of
 * aborting the file. The update-file parser gets the music service from a partner column via
 * ParseMusicService, while ParseSonyAlbumsAsync takes it from its caller.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using CsvHelper;
using CsvHelper.Configuration;
using NLog;
using Sony.Norraro.Contracts.Definitions;
using Sony.Norraro.Contracts.Entities;
using Sony.Norraro.Utility.Extensions;
using SpreadsheetLight;

namespace Sony.Norraro.Tasks.Tasks.SonyReleases
{
    public class SonyReleaseParser
    {
        private readonly Logger _logger;

        public SonyReleaseParser()
        {
            // Entries from this parser are written under the ImportNewSonyReleasesTask logger
            // name, not under the class's own name.
            _logger = NLog.LogManager.GetLogger("ImportNewSonyReleasesTask");
        }

        /// <summary>
        /// Parses spreadsheet file for Sony album data and returns data as a list of SonyAlbums.
        /// </summary>
        /// <param name="filename">Name of the file (used for logging) we are reading from.</param>
        /// <param name="filecontent">Stream of the file we are reading from.</param>
        /// <returns>List of SonyAlbums.</returns>
        public async Task<List<SonyUpcAlbum>> ParseSonyAlbumUpdateFileAsync(string filename, Stream filecontent)
        {
            // ConcurrentBag does not keep insertion order, so the returned list need not follow
            // the order of rows in the sheet.
            ConcurrentBag<SonyUpcAlbum> albums = new ConcurrentBag<SonyUpcAlbum>();

            _logger.Debug("Begin loading file " + filename);
            SLDocument file = new SLDocument(filecontent);
            _logger.Debug("Done loading file " + filename);

            // Builds a map from shared string position to plain text once, so each cell lookup is
            // a dictionary hit; a cell whose NumericValue is 3 resolves to the fourth shared
            // string.
            ConcurrentDictionary<int, string> sharedStringsDic =
                new ConcurrentDictionary<int, string>(file.GetSharedStrings()
                    .ItemIndex()
                    .ToDictionary(k => k.Index, v => v.Item.GetText()));

            _logger.Debug("Done reading shared strings from file " + filename);

            // Skip(1) drops the first row returned, so it is never parsed as album data.
            List<KeyValuePair<int, Dictionary<int, SLCell>>> cells = file.GetCells().Skip(1).ToList();
            _logger.Debug("Done reading cells from file " + filename);
            int nrOfRows = cells.Count;

            foreach (var row in cells.ItemIndex())
            {
                // row.Index is the position in the list after the skipped row, not the sheet's row
                // number, and the same index appears in the error messages.
                _logger.Debug($"{filename}: {row.Index} / {nrOfRows}");
                try
                {
                    Dictionary<int, SLCell> rowData = row.Item.Value;
                    // Cells are looked up by column key, so a gap in the row does not shift other
                    // columns; a missing cell yields null, and GetValue then throws inside the
                    // try, so the row is logged and dropped.
                    SLCell upcCell = rowData.GetValueOrDefault(1);
                    SLCell regionCell = rowData.GetValueOrDefault(2);
                    SLCell partnerCell = rowData.GetValueOrDefault(5);
                    SLCell _industryLabelCell = rowData.GetValueOrDefault(6);
                    SLCell _studioCell = rowData.GetValueOrDefault(8);

                    string upc = GetValue(upcCell, sharedStringsDic);
                    string regions = GetValue(regionCell, sharedStringsDic);
                    string partner = GetValue(partnerCell, sharedStringsDic);
                    string industryLabel = GetValue(_industryLabelCell, sharedStringsDic);

                    bool revoked = false;
                    // Only the studio column is null-checked, so a row without that cell simply
                    // counts as not revoked.
                    if (_studioCell != null)
                    {
                        // A row is revoked only when the studio text is exactly "rev" in any
                        // letter case.
                        revoked = GetValue(_studioCell, sharedStringsDic).Equals("rev", StringComparison.InvariantCultureIgnoreCase);
                    }

                    var musicService = ParseMusicService(partner);

                    if (!string.IsNullOrWhiteSpace(upc) && musicService != null)
                    {
                        // RemoveEmptyEntries runs before Trim: "SE, NO,,DK" gives SE, NO and DK,
                        // but "SE, ,DK" keeps a blank middle entry because " " is trimmed only
                        // after splitting.
                        List<string> regionList = regions.Split(new[] {","}, StringSplitOptions.RemoveEmptyEntries)
                                                         .Select(s => s.Trim())
                                                         .ToList();

                        // Each region copies the album's music service and is tagged with the Sony
                        // release type.
                        SonyUpcAlbum album = new SonyUpcAlbum
                        {
                            UPC = upc,
                            Label = industryLabel,
                            Regions = regionList.Select(s => new SonyUpcRegion {
                                                    Region = s, 
                                                    MusicService = musicService.Value,
                                                    ReleaseType = SpotifyAnalyticsAccount.Sony}).ToList(),
                            MusicService = musicService.Value,
                            Revoked = revoked
                        };

                        albums.Add(album);
                    }
                    else
                    {
                        // Rows with a blank UPC or an unrecognised partner are logged and left out
                        // of the result.
                        _logger.Error($"Invalid upc or music service(partner) in {filename} at index {row.Index}");
                    }
                }
                catch (Exception)
                {
                    _logger.Error($"Error when importing file {filename} at index {row.Index}");
                }
            }

            return albums.ToList();
        }

        public async Task<List<SonyUpcAlbum>> ParseSonyAlbumsAsync(string file, MusicService musicService)
        {
            ConcurrentBag<SonyUpcAlbum> albums = new ConcurrentBag<SonyUpcAlbum>();

            _logger.Debug("Begin loading file " + file);
            SLDocument _document = new SLDocument(file);
            _logger.Debug("Done loading file " + file);

            var sharedStrings = _document.GetSharedStrings();
            _logger.Debug("Done reading shared strings from file " + file);

            List<KeyValuePair<int, Dictionary<int, SLCell>>> cells = _document.GetCells().Skip(1).ToList();
            _logger.Debug("Done reading cells from file " + file);
            int nrOfRows = cells.Count;

            foreach (var row in cells.ItemIndex())
            {
                _logger.Debug($"{file}: {row.Index} / {nrOfRows}");
                try
                {
                    Dictionary<int, SLCell> rowData = row.Item.Value;
                    // ElementAt takes the first, second and sixth cells in the row's enumeration
                    // order, whatever their column, so an empty cell earlier in the row moves
                    // later values down; a row with fewer than six cells throws and is logged.
                    KeyValuePair<int, SLCell> upcCell = rowData.ElementAt(0);
                    KeyValuePair<int, SLCell> regionCell = rowData.ElementAt(1);
                    KeyValuePair<int, SLCell> industryLabelCell = rowData.ElementAt(5);

                    string upc = GetValue(upcCell.Value, sharedStrings);
                    string regions = GetValue(regionCell.Value, sharedStrings);
                    string industryLabel = GetValue(industryLabelCell.Value, sharedStrings);

                    if (!string.IsNullOrWhiteSpace(upc))
                    {
                        List<string> regionList = regions.Split(new[] {","}, StringSplitOptions.RemoveEmptyEntries)
                                                         .Select(s => s.Trim())
                                                         .ToList();

                        // Unlike the update-file parser, the album itself gets no MusicService or
                        // Revoked value; the service is set only on each region.
                        SonyUpcAlbum album = new SonyUpcAlbum
                        {
                            UPC = upc,
                            Label = industryLabel,
                            Regions = regionList.Select(s => new SonyUpcRegion {
                                                    Region = s, 
                                                    MusicService = musicService,
                                                    ReleaseType = SpotifyAnalyticsAccount.Sony}).ToList()
                        };

                        albums.Add(album);
                    }
                }
                catch (Exception)
                {
                    _logger.Error($"Error when importing file {file} at index {row.Index}");
                }
            }

            return albums.ToList();
        }

        public List<SonyRelease> ParseIsrcReleaseFile(Stream fileContent)
        {
            var document = new SLDocument(fileContent);
            var sharedStrings = document.GetSharedStrings();

            var releases = new List<SonyRelease>();

            // Every row is read, including the first, and there is no per-row catch, so one
            // failing row ends the whole parse.
            foreach (var row in document.GetCells())
            {
                var isrcCell = row.Value.ElementAt(0);
                var regionsCell = row.Value.ElementAt(1);
                
                var isrc = GetValue(isrcCell.Value, sharedStrings);
                var regions = GetValue(regionsCell.Value, sharedStrings);

                // A first cell that is not a shared string gives a null ISRC, and that row is
                // skipped.
                if (isrc != null)
                {
                    releases.Add(new SonyRelease
                    {
                        Isrc = isrc,
                        Regions = regions.Split(new[] { "," }, StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim()).ToList()
                    });
                }
            }

            return releases;
        }

        public List<DalrefenUpcReleaseRow> ParseDalrefenUpcReleaseFile(Stream fileStream)
        {
            // The file is tab-delimited with a header line, and MissingFieldFound set to null lets
            // short rows load with default values instead of throwing.
            Configuration config = new Configuration
            {
                HasHeaderRecord = true, 
                Delimiter = "\t", 
                MissingFieldFound = null,
            };
            // The class map binds fields by position, so header names in the file do not affect
            // which column fills which property.
            config.RegisterClassMap<DalrefenUpcReleaseRowMap>();
            using (var reader = new StreamReader(fileStream))
            {
                using (var csv = new CsvReader(reader, config))
                {
                    // GetRecords is lazy, so ToList must read every record before the using blocks
                    // dispose the reader, which by default also closes the caller's stream.
                    return csv.GetRecords<DalrefenUpcReleaseRow>().ToList();
                }
            }
        }

        /// <summary>
        /// Returns the string value of the cell located in the shared strings table.
        /// </summary>
        /// <param name="cell">The cell to read.</param>
        /// <param name="sharedStringsDic">A dictionary of the shared strings.</param>
        /// <returns>The string value of the cell located in the shared strings table.</returns>
        private string GetValue(SLCell cell, IDictionary<int, string> sharedStringsDic)
        {
            // Only shared-string cells produce text; a UPC stored as a number or as an inline
            // string comes back null, and the caller then rejects the row as having no UPC.
            if (cell.DataType == DocumentFormat.OpenXml.Spreadsheet.CellValues.SharedString)
                return sharedStringsDic.GetValueOrDefault((int)cell.NumericValue);

            return null;
        }

        private string GetValue(SLCell cell, SLRstType[] sharedStrings)
        {
            if (cell.DataType == DocumentFormat.OpenXml.Spreadsheet.CellValues.SharedString)
                return sharedStrings[(int)cell.NumericValue].GetText();

            return null;
        }

        private string GetValue(SLCell cell, List<SLRstType> sharedStrings)
        {
            if (cell.DataType == DocumentFormat.OpenXml.Spreadsheet.CellValues.SharedString)
                return sharedStrings.ElementAt((int)cell.NumericValue).GetText();

            return null;
        }
        
        /// <summary>
        /// Matching is exact apart from letter case, so a value with extra spaces gives null, just
        /// like an unknown partner.
        /// </summary>
        private static MusicService? ParseMusicService(string partnerValue)
        {
            if (partnerValue.Equals("Spotify", StringComparison.InvariantCultureIgnoreCase))
            {
                return MusicService.Spotify;
            }

            if (partnerValue.Equals("Deezer", StringComparison.InvariantCultureIgnoreCase))
            {
                return MusicService.Deezer;
            }

            if (partnerValue.Equals("iTunes", StringComparison.InvariantCultureIgnoreCase))
            {
                // The partner value iTunes maps to the AppleMusic service.
                return MusicService.AppleMusic;
            }

            return null;
        }
    }

    /// <summary>
    /// Column 0 fills Upc, column 1 Date and column 2 CountryCode; CsvHelper converts the Date
    /// text, and any further columns are ignored.
    /// </summary>
    internal sealed class DalrefenUpcReleaseRowMap : ClassMap<DalrefenUpcReleaseRow>
    {
        public DalrefenUpcReleaseRowMap()
        {
            Map(row => row.Upc).Index(0);
            Map(row => row.Date).Index(1);
            Map(row => row.CountryCode).Index(2);
        }
    }

    public class DalrefenUpcReleaseRow
    {
        public string Upc { get; set; }
        public DateTime Date { get; set; }
        public string CountryCode { get; set; }
    }
}
