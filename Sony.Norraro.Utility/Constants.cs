/*
 * OneMonth is a fixed 30 days, not a calendar month.
 */
using System;

namespace Sony.Norraro.Utility
{
    public static class Constants
    {
        public static class Time
        {
            public static readonly TimeSpan OneMonth = TimeSpan.FromDays(30);
        }
    }
}
