// Stands in for SpreadsheetLight.SLCell of SpreadsheetLight: one cell as stored in a worksheet.
using DocumentFormat.OpenXml.Spreadsheet;

namespace SpreadsheetLight
{
    public class SLCell
    {
        /// <summary>Type of the stored value. Inline strings are reported as String (text in CellText).</summary>
        public CellValues DataType { get; set; }

        /// <summary>Number for Number cells, shared-string index for SharedString cells, 1/0 for Boolean, OA date for Date.</summary>
        public double NumericValue { get; set; }

        /// <summary>The stored text of the value (for shared strings the index as text, for inline strings the text).</summary>
        public string CellText { get; set; }

        public bool BooleanValue => DataType == CellValues.Boolean && NumericValue != 0;

        public uint StyleIndex { get; set; }

        public string CellFormula { get; set; }
    }
}
