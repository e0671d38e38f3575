/*
 * Builds a one-sheet spreadsheet workbook in memory from browse top-list items and returns it as a
 * readable stream. The sheet has a fixed header row, then one row per item. Strings go in through
 * TextCell and nullable integers through NumberCell. The caller owns the returned stream, which is
 * rewound to the start.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using Sony.Norraro.Contracts.Entities;

namespace Sony.Norraro.Core.SpotifyBrowse
{
    public static class ExcelFileUtility
    {
        /// <summary>
        /// Column titles in display order, 13 in all. Each data row built in GetExcelStream must
        /// supply its cells in this same order.
        /// </summary>
        private static readonly string[] Headers =
        {
            "Position", "Peak", "Playlist", "Playlist URI", "Owner", "Buzz category", "Sony", "Followers",
            "Total streams", "Unique users", "Playlist market", "Browse market", "Category"
        };

        public static Stream GetExcelStream(List<SpotifyBrowseTopListItem> items, DateTime date)
        {
            var stream = new MemoryStream();
            using (var document = SpreadsheetDocument.Create(stream, SpreadsheetDocumentType.Workbook))
            {
                var workbookPart = document.AddWorkbookPart();
                workbookPart.Workbook = new Workbook();
                var worksheetPart = workbookPart.AddNewPart<WorksheetPart>();
                var sheetData = new SheetData();
                worksheetPart.Worksheet = new Worksheet(sheetData);
                // The sheet name is 15 characters of fixed text plus a 10-character date, 25 in
                // total, which is within the 31-character sheet-name limit.
                workbookPart.Workbook.AppendChild(new Sheets()).AppendChild(new Sheet
                {
                    Id = workbookPart.GetIdOfPart(worksheetPart),
                    SheetId = 1,
                    Name = "Spotify Browse " + date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
                });

                sheetData.AppendChild(new Row(Headers.Select(TextCell)));
                foreach (var item in items)
                {
                    sheetData.AppendChild(new Row(
                        NumberCell(item.Position), NumberCell(item.Peak), TextCell(item.PlaylistName), TextCell(item.PlaylistURI),
                        TextCell(item.OwnerUsername), TextCell(item.BuzzCategoryName), TextCell(item.IsSony ? "Yes" : "No"),
                        NumberCell(item.Followers), NumberCell(item.TotalStreams), NumberCell(item.UniqueUserStreams),
                        TextCell(item.PlaylistMarket), TextCell(item.BrowseMarket ?? item.BrowseMarketString), TextCell(item.CategoryName)));
                }

                workbookPart.Workbook.Save();
            }

            // Disposing the document at the end of the using block writes the package into the
            // memory stream. Rewinding afterwards lets the caller read from byte zero.
            stream.Position = 0;
            return stream;
        }

        private static Cell TextCell(string text)
        {
            // Inline strings keep the text inside the cell, so the workbook needs no shared string
            // table part.
            return new Cell { DataType = CellValues.InlineString, InlineString = new InlineString(new Text(text ?? string.Empty)) };
        }

        private static Cell NumberCell(int? number)
        {
            // A null number still yields a cell, just one with no value, so the later cells in the
            // row stay under their headers.
            return number.HasValue
                ? new Cell { DataType = CellValues.Number, CellValue = new CellValue(number.Value.ToString(CultureInfo.InvariantCulture)) }
                : new Cell();
        }
    }
}
