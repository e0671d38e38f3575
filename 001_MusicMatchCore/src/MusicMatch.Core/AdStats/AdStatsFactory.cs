/*
 * Reads an uploaded spreadsheet of ad statistics into SpotifyAdStatRow objects. ImportAdStatsFile
 * makes sure the import folder exists under the web root, opens the stream with SpreadsheetLight
 * and passes the document to ImportFromFile. ImportFromFile walks the sheet one row at a time
 * until the country cell is blank, building one object per row. BulkAddToDatabase pushes a
 * pipe-separated text file into tblSpotifyAdStats, and it holds no state shared with the other two
 * methods.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Web;
using System.Web.Hosting;
using Sony.Norraro.Core.Blacklists;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json;
using CsvHelper;
using System.Web.Configuration;
using MySql.Data.MySqlClient;
using MoreLinq;
using Sony.Norraro.Database;
using SpreadsheetLight;

namespace Sony.Norraro.Core.AdStats
{
    public class AdStatsFactory
    {
        /// <summary>
        /// Rows and columns are 1-based cell positions. Reading begins at row 2, so row 1 is never
        /// read.
        /// </summary>
        private const int _startRow = 2;
        private const int _countryColumn = 1;
        private const int _platformColumn = 2;
        private const int _advertiserColumn = 3;
        private const int _nameColumn = 4;
        private const int _typeColumn = 5;
        private const int _dateColumn = 6;
        private const int _deliveredColumn = 7;
        private const int _clicksColumn = 8;
        private const int _ctrColumn = 9;

        /// <summary>
        /// Application-relative path. HostingEnvironment.MapPath turns it into a physical folder.
        /// </summary>
        private const string _fileDirectory = "/import/spotifyadstats/";

        /// <summary>
        /// The year and month arguments are not read here. The parsed rows are built by
        /// ImportFromFile, and its return value is not kept.
        /// </summary>
        public void ImportAdStatsFile(Stream uploadedFileStream, int year, int month)
        {
            // MapPath needs a hosted ASP.NET environment, so this method only works inside the web
            // application.
            var directoryPath = HostingEnvironment.MapPath(_fileDirectory);

            if (!Directory.Exists(directoryPath))
            {
                Directory.CreateDirectory(directoryPath);
            }
        

            // The sheet is read straight from the caller's stream. The stream must still be open
            // and positioned at the start of the workbook.
            SLDocument doc = new SLDocument(uploadedFileStream);
            
            ImportFromFile(doc);
        }



        /// <summary>
        /// Returns one row object per sheet row, in sheet order. If the first country cell is
        /// blank, it returns an empty list.
        /// </summary>
        private List<SpotifyAdStatRow> ImportFromFile(SLDocument slDocument)
        {
            var row = _startRow;
            var country = slDocument.GetCellValueAsString(row, _countryColumn);

            var rows = new List<SpotifyAdStatRow>();

            // A blank or whitespace country cell marks the end of the data, so any rows after the
            // first gap are ignored.
            while (!string.IsNullOrWhiteSpace(country))
            {
                // The date cell is parsed with US conventions whatever the server culture is, so
                // "03/04/2020" means March 4. Text that cannot be parsed throws FormatException
                // and stops the whole import.
                var date = DateTime.Parse(slDocument.GetCellValueAsString(row, _dateColumn), CultureInfo.GetCultureInfo("en-us"));

                // The country value only controls the loop. It is not copied into the object,
                // whose Market property stays null.
                rows.Add(new SpotifyAdStatRow()
                {
                    Platform = slDocument.GetCellValueAsString(row, _platformColumn),
                    Advertiser = slDocument.GetCellValueAsString(row, _advertiserColumn),
                    Name = slDocument.GetCellValueAsString(row, _nameColumn),
                    Type = slDocument.GetCellValueAsString(row, _typeColumn),
                    Date = date,
                    Delivered = slDocument.GetCellValueAsInt32(row, _deliveredColumn),
                    Clicks = slDocument.GetCellValueAsInt32(row, _clicksColumn),
                    ClickThroughRatePercentage = Convert.ToDouble(slDocument.GetCellValueAsString(row, _ctrColumn).Replace("%",string.Empty)),
                });

                row++;
                country = slDocument.GetCellValueAsString(row, _countryColumn);
            }

            return rows;
        }

        /// <summary>
        /// Local = true makes the client send the named file to the server. Each line must hold
        /// pipe-separated fields in the table's column order. The Replace option overwrites
        /// existing rows whose unique keys collide, rather than failing.
        /// </summary>
        private void BulkAddToDatabase(string fileName)
        {
            using (var conn = DatabaseHandler.GetOpenConnection())
            {
                var bulkLoader = new MySqlBulkLoader(conn)
                {
                    Local = true,
                    FileName = fileName,
                    TableName = "tblSpotifyAdStats",
                    FieldTerminator = "|",
                    LineTerminator = Environment.NewLine,
                    ConflictOption = MySqlBulkLoaderConflictOption.Replace,
                    CharacterSet = "utf8"
                };

                bulkLoader.Load();
            }
        }

    }

    /// <summary>
    /// Flat record for one ad statistics row. ClickThroughRatePercentage holds the number as a
    /// percentage, so 1.25 means 1.25 %.
    /// </summary>
    public class SpotifyAdStatRow
    {
        public string Name { get; set; }
        public string Advertiser { get; set; }
        public string Market { get; set; }
        public string Platform { get; set; }
        public string Type { get; set; }
        public DateTime Date { get; set; }
        public int Delivered { get; set; }
        public int Clicks { get; set; }
        public double ClickThroughRatePercentage { get; set; }
    }

    
}
