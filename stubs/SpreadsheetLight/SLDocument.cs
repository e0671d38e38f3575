// Stands in for SpreadsheetLight.SLDocument of SpreadsheetLight: opens an .xlsx and reads sheets, cells and shared strings.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;

namespace SpreadsheetLight
{
    /// <summary>
    /// Read-only workbook. The whole package is read into memory on construction, so no file or
    /// stream stays open; the first worksheet is selected. Row and column indices are 1-based.
    /// </summary>
    public class SLDocument : IDisposable
    {
        private readonly List<KeyValuePair<string, string>> _sheets = new List<KeyValuePair<string, string>>(); // name -> part id
        private readonly Dictionary<string, Dictionary<int, Dictionary<int, SLCell>>> _cellsBySheet =
            new Dictionary<string, Dictionary<int, Dictionary<int, SLCell>>>(StringComparer.Ordinal);
        private readonly List<SLRstType> _sharedStrings = new List<SLRstType>();
        private MemoryStream _buffer;
        private SpreadsheetDocument _package;
        private int _selected;

        public SLDocument(Stream stream)
        {
            if (stream == null) throw new ArgumentNullException(nameof(stream));
            _buffer = new MemoryStream();
            if (stream.CanSeek) stream.Position = 0;
            stream.CopyTo(_buffer);
            Load();
        }

        public SLDocument(string path)
        {
            if (path == null) throw new ArgumentNullException(nameof(path));
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                _buffer = new MemoryStream();
                fs.CopyTo(_buffer);
            }
            Load();
        }

        private void Load()
        {
            _buffer.Position = 0;
            _package = SpreadsheetDocument.Open(_buffer, false);
            var wbPart = _package.WorkbookPart ?? throw new InvalidDataException("The package has no workbook.");
            var sheets = wbPart.Workbook?.Sheets;
            if (sheets != null)
                foreach (var sheet in sheets.Elements<Sheet>())
                    _sheets.Add(new KeyValuePair<string, string>(sheet.Name?.Value ?? string.Empty, sheet.Id?.Value));
            var sst = wbPart.SharedStringTablePart?.SharedStringTable;
            if (sst != null)
                foreach (var item in sst.Elements<SharedStringItem>())
                    _sharedStrings.Add(SLRstType.From(item));
        }

        /// <summary>Names of the worksheets in workbook order.</summary>
        public List<string> GetWorksheetNames() => _sheets.Select(s => s.Key).ToList();

        /// <summary>Selects a worksheet by name (exact match first, then ignoring case). False if there is none.</summary>
        public bool SelectWorksheet(string worksheetName)
        {
            int i = _sheets.FindIndex(s => string.Equals(s.Key, worksheetName, StringComparison.Ordinal));
            if (i < 0) i = _sheets.FindIndex(s => string.Equals(s.Key, worksheetName, StringComparison.OrdinalIgnoreCase));
            if (i < 0) return false;
            _selected = i;
            return true;
        }

        /// <summary>The workbook's shared strings, in table order (a SharedString cell's NumericValue indexes this list).</summary>
        public List<SLRstType> GetSharedStrings() => new List<SLRstType>(_sharedStrings);

        /// <summary>Cells of the selected worksheet that hold a value: row index → column index → cell, both ascending.</summary>
        public Dictionary<int, Dictionary<int, SLCell>> GetCells() =>
            CurrentCells().ToDictionary(r => r.Key, r => new Dictionary<int, SLCell>(r.Value));

        /// <summary>The cell's value as text: shared and inline strings resolved, numbers as stored; empty if no cell.</summary>
        public string GetCellValueAsString(int rowIndex, int columnIndex)
        {
            var cell = FindCell(rowIndex, columnIndex);
            if (cell == null) return string.Empty;
            switch (cell.DataType)
            {
                case CellValues.SharedString:
                    int i = (int)cell.NumericValue;
                    return i >= 0 && i < _sharedStrings.Count ? _sharedStrings[i].ToPlainString() : string.Empty;
                case CellValues.Boolean:
                    return cell.NumericValue != 0 ? "TRUE" : "FALSE";
                default:
                    return cell.CellText ?? string.Empty;
            }
        }

        /// <summary>The cell's value as an integer (fraction truncated); 0 if there is no cell or it is not a number.</summary>
        public int GetCellValueAsInt32(int rowIndex, int columnIndex)
        {
            var cell = FindCell(rowIndex, columnIndex);
            if (cell == null) return 0;
            double d;
            if (cell.DataType == CellValues.Number || cell.DataType == CellValues.Boolean) d = cell.NumericValue;
            else if (!double.TryParse(GetCellValueAsString(rowIndex, columnIndex).Trim(), NumberStyles.Any, CultureInfo.InvariantCulture, out d)) return 0;
            return d >= int.MinValue && d <= int.MaxValue ? (int)d : 0;
        }

        public void Dispose()
        {
            _package?.Dispose();
            _package = null;
            _buffer?.Dispose();
            _buffer = null;
        }

        private SLCell FindCell(int row, int col) =>
            CurrentCells().TryGetValue(row, out var cols) && cols.TryGetValue(col, out var cell) ? cell : null;

        private Dictionary<int, Dictionary<int, SLCell>> CurrentCells()
        {
            if (_sheets.Count == 0) return new Dictionary<int, Dictionary<int, SLCell>>();
            var entry = _sheets[_selected];
            if (_cellsBySheet.TryGetValue(entry.Key, out var cached)) return cached;
            if (_package == null) throw new ObjectDisposedException(nameof(SLDocument));
            var part = entry.Value == null ? null : _package.WorkbookPart.GetPartById(entry.Value) as WorksheetPart;
            var cells = part == null ? new Dictionary<int, Dictionary<int, SLCell>>() : ReadCells(part);
            _cellsBySheet[entry.Key] = cells;
            return cells;
        }

        private static Dictionary<int, Dictionary<int, SLCell>> ReadCells(WorksheetPart part)
        {
            var rows = new SortedDictionary<int, SortedDictionary<int, SLCell>>();
            int rowIndex = 0;
            using (var reader = OpenXmlReader.Create(part))
            {
                while (reader.Read())
                {
                    if (reader.ElementType != typeof(Row) || !reader.IsStartElement) continue;
                    var row = (Row)reader.LoadCurrentElement();
                    rowIndex = row.RowIndex?.Value is uint r ? (int)r : rowIndex + 1;
                    int colIndex = 0;
                    foreach (var c in row.Elements<Cell>())
                    {
                        colIndex = ColumnOf(c.CellReference?.Value) ?? colIndex + 1;
                        var cell = ToSLCell(c);
                        if (cell == null) continue;
                        if (!rows.TryGetValue(rowIndex, out var cols)) rows[rowIndex] = cols = new SortedDictionary<int, SLCell>();
                        cols[colIndex] = cell;
                    }
                }
            }
            return rows.ToDictionary(r => r.Key, r => new Dictionary<int, SLCell>(r.Value));
        }

        private static SLCell ToSLCell(Cell c)
        {
            var type = c.DataType?.Value ?? CellValues.Number;
            var cell = new SLCell { StyleIndex = c.StyleIndex?.Value ?? 0, CellFormula = c.CellFormula?.Text };
            if (type == CellValues.InlineString)
            {
                if (c.InlineString == null && c.CellValue == null) return null;
                cell.DataType = CellValues.String;
                cell.CellText = c.InlineString != null ? SLRstType.From(c.InlineString).GetText() : c.CellValue.Text;
                return cell;
            }
            if (c.CellValue == null) return null; // no value stored (e.g. a styled blank)
            string text = c.CellValue.Text ?? string.Empty;
            cell.DataType = type;
            cell.CellText = text;
            double d;
            switch (type)
            {
                case CellValues.Number:
                case CellValues.SharedString:
                    cell.NumericValue = double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out d) ? d : 0;
                    break;
                case CellValues.Boolean:
                    cell.NumericValue = text.Trim() == "1" || text.Trim().Equals("true", StringComparison.OrdinalIgnoreCase) ? 1 : 0;
                    break;
                case CellValues.Date:
                    if (DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var dt))
                        cell.NumericValue = dt.ToOADate();
                    break;
            }
            return cell;
        }

        /// <summary>Column number of a reference such as "AB12" (A = 1), or null if it has no letters.</summary>
        private static int? ColumnOf(string reference)
        {
            if (string.IsNullOrEmpty(reference)) return null;
            int col = 0, i = 0;
            for (; i < reference.Length && char.IsLetter(reference[i]); i++)
                col = col * 26 + (char.ToUpperInvariant(reference[i]) - 'A' + 1);
            return i == 0 ? (int?)null : col;
        }
    }
}
