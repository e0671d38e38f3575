/*
 * Identifies a translation key by its database id and text.
 */
using System;

namespace Sony.Norraro.Globalization
{
    [Serializable]
    public class GlobalizationKey
    {
        public int Id { get; set; }
        public string Key { get; set; }
    }
}
