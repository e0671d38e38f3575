/*
 * One translation of a key into a culture; Value is null when stored as NULL.
 */
using System;
using System.Globalization;

namespace Sony.Norraro.Globalization
{
    [Serializable]
    public class GlobalizationValue
    {
        public GlobalizationKey GlobalizationKey { get; set; }
        public CultureInfo CultureInfo { get; set; }
        public string Value { get; set; }
    }
}
