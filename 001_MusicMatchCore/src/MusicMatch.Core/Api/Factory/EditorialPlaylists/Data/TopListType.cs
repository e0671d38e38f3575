/*
 * Top-list periods as a [Flags] enum whose base values are distinct powers of two, so they can be
 * OR-combined; e.g. LastWeek | LastMonth is 12.
 */
using System;

namespace Sony.Norraro.Core.TopLists
{
    [Flags]
    public enum TopListType
    {
        TopPlaylists = 1,
        TopPlaylistsAdded3Days = 2,
        TopPlaylistsAdded7Days = 4,
        TopPlaylistsAdded1Month = 8,
        TopPlaylistsAdded3Month = 16,
        /// <summary>
        /// These are aliases that reuse the five base bits, so All, Today and TopPlaylists are all
        /// 1 and can't be told apart once stored.
        /// </summary>
        All = TopPlaylists,
        LastThreeDays = TopPlaylistsAdded3Days,
        LastWeek = TopPlaylistsAdded7Days,
        LastMonth = TopPlaylistsAdded1Month,
        LastThreeMonths = TopPlaylistsAdded3Month,
        Today = TopPlaylists,
        Last3Days = TopPlaylistsAdded3Days,
        Last7Days = TopPlaylistsAdded7Days,
        Last30Days = TopPlaylistsAdded1Month,
        Last90Days = TopPlaylistsAdded3Month

    }
}
