/*
 * Plain data holder for one chart placing: an ISRC at a numbered position in a storefront's chart
 * for a date, plus a timestamp.
 */
using System;

namespace Sony.Norraro.Tasks.Tasks.AppleMusic
{
    public class ChartPosition
    {
        public string Storefront { get; set; }
        public string ISRC       { get; set; }
        public DateTime Date      { get; set; }
        public DateTime TimeStamp { get; set; }
        public int Position { get; set; }
    }
}
