/*
 * Produces spreadsheet downloads as Nancy responses. The generic overload uses reflection to turn
 * any sequence into a one-sheet workbook, with a header row of property names and one row per
 * item. It then hands the rewound memory stream to the stream overload, which copies the stream
 * into the response body and disposes it. GetFilenameDatePart supplies a local-date string for
 * file names.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using Nancy;

namespace Sony.Norraro.AdminAPI.Utility
{
    public static class ExcelUtility
    {
        private const string ExcelContentType = "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet";

        public static string GetFilenameDatePart()
        {
            return DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        }

        public static Response BuildExcelResponse(Stream excelStream, string fileName)
        {
            return new Response
            {
                ContentType = ExcelContentType,
                Contents = output =>
                {
                    // The response takes ownership of the stream and disposes it once it has been
                    // copied into the body. The caller must not reuse the stream and must pass it
                    // positioned at the start.
                    using (excelStream)
                    {
                        excelStream.CopyTo(output);
                    }
                }
            }.WithHeader("Content-Disposition", "attachment; filename=\"" + fileName + "\"");
        }

        public static Response BuildExcelResponse<T>(IEnumerable<T> rows, string fileName)
        {
            // Indexers are excluded because GetValue called with no index arguments throws on
            // them. The property order here fixes the column order for both the header row and the
            // data rows.
            var properties = typeof(T).GetProperties(BindingFlags.Public | BindingFlags.Instance).Where(p => p.GetIndexParameters().Length == 0).ToList();
            var stream = new MemoryStream();
            using (var document = SpreadsheetDocument.Create(stream, SpreadsheetDocumentType.Workbook))
            {
                var workbookPart = document.AddWorkbookPart();
                workbookPart.Workbook = new Workbook();
                var worksheetPart = workbookPart.AddNewPart<WorksheetPart>();
                var sheetData = new SheetData();
                worksheetPart.Worksheet = new Worksheet(sheetData);
                workbookPart.Workbook.AppendChild(new Sheets()).AppendChild(new Sheet { Id = workbookPart.GetIdOfPart(worksheetPart), SheetId = 1, Name = "Export" });

                sheetData.AppendChild(new Row(properties.Select(p => TextCell(p.Name))));
                foreach (var row in rows)
                {
                    sheetData.AppendChild(new Row(properties.Select(p => Cell(p.GetValue(row)))));
                }

                workbookPart.Workbook.Save();
            }

            stream.Position = 0;
            return BuildExcelResponse(stream, fileName);
        }

        private static Cell Cell(object value)
        {
            // Case order matters. string comes before IEnumerable because strings are enumerable,
            // and DateTime comes before IConvertible because DateTime is convertible. bool, char
            // and enums are IConvertible too, but they are kept out of numeric cells and fall to
            // the default text case.
            switch (value)
            {
                case null:
                    return new Cell();
                case DateTime date:
                    return TextCell(date.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
                case string text:
                    return TextCell(text);
                case IEnumerable items:
                    // A collection becomes one comma-separated text cell; for example, a list of
                    // 1, 2 and 3 becomes "1, 2, 3".
                    return TextCell(string.Join(", ", items.Cast<object>()));
                case IConvertible number when !(value is bool) && !(value is char) && !(value is Enum):
                    return new Cell { DataType = CellValues.Number, CellValue = new CellValue(number.ToString(CultureInfo.InvariantCulture)) };
                default:
                    return TextCell(Convert.ToString(value, CultureInfo.InvariantCulture));
            }
        }

        private static Cell TextCell(string text)
        {
            return new Cell { DataType = CellValues.InlineString, InlineString = new InlineString(new Text(text ?? string.Empty)) };
        }
    }
}
