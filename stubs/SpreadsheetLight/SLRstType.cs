// Stands in for SpreadsheetLight.SLRstType of SpreadsheetLight: one (possibly rich) shared string.
using System.Linq;
using System.Text;
using DocumentFormat.OpenXml.Spreadsheet;

namespace SpreadsheetLight
{
    public class SLRstType
    {
        private readonly string _text;

        public SLRstType() : this(string.Empty) { }

        public SLRstType(string text) { _text = text ?? string.Empty; }

        internal static SLRstType From(RstType item)
        {
            if (item == null) return new SLRstType();
            if (item.Text != null && !item.Elements<Run>().Any()) return new SLRstType(item.Text.Text);
            // Rich text: the runs' text in order; phonetic runs are not part of the visible text.
            var sb = new StringBuilder();
            if (item.Text != null) sb.Append(item.Text.Text);
            foreach (var run in item.Elements<Run>())
                if (run.Text != null) sb.Append(run.Text.Text);
            return new SLRstType(sb.ToString());
        }

        /// <summary>The text of the string, rich-text runs concatenated.</summary>
        public string GetText() => _text;

        /// <summary>The text without any formatting.</summary>
        public string ToPlainString() => _text;

        public override string ToString() => _text;
    }
}
