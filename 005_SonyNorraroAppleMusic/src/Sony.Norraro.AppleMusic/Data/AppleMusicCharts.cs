/*
 * Describes chart headers, their song, album and music-video entries, chart genres and daily
 * most-played songs as PetaPoco rows, plus two unmapped shapes for a track's historic playlist
 * positions. Entry rows point back to a chart through ChartId and order inside it by Position. An
 * extension marks the earliest date of historic summaries as UTC.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PetaPoco;

namespace Sony.Norraro.AppleMusic.Data
{
    /// <summary>
    /// Id is generated by the database on insert, so new charts are saved with it unset and read
    /// back to link entries.
    /// </summary>
    [TableName("tblAppleMusicChart")]
    [PrimaryKey("Id", autoIncrement = true)]
    public class AppleMusicChart
    {
        public int Id { get; set; }
        public string Storefront { get; set; }
        public ChartType ChartType { get; set; }
        public string Chartname { get; set; }
        public DateTime Date { get; set; }
        public int? GenreId { get; set; }
        public DateTime Timestamp { get; set; }
    }

    /// <summary>
    /// Each row is one ranked album within the chart whose Id equals ChartId.
    /// </summary>
    [TableName("tblAppleMusicChartAlbumEntry")]
    public class AppleMusicChartAlbumEntry : IAppleMusicChartEntry
    {
        public int ChartId { get; set; }
        public int Position { get; set; }
        public long AlbumId { get; set; }
        public string Name { get; set; }
        public string ArtistName { get; set; }
    }

    [TableName("tblAppleMusicGenre")]
    public class AppleMusicChartGenre
    {
        /// <summary>
        /// The same GenreId can appear once per storefront, each with its own Name.
        /// </summary>
        public string Storefront { get; set; }
        public long GenreId { get; set; }
        public string Name { get; set; }
    }

    [TableName("tblAppleMusicChartSongEntry")]
    public class AppleMusicChartSongEntry : IAppleMusicChartEntry
    {
        public int ChartId { get; set; }
        public int Position { get; set; }
        public long SongId { get; set; }
        public string Name { get; set; }
        public string ArtistName { get; set; }
        /// <summary>
        /// ResultColumn makes PetaPoco fill ISRC when reading, usually from a join, but leave it
        /// out of inserts and updates.
        /// </summary>
        [ResultColumn] public string ISRC { get; set; }
    }

    [TableName("tblAppleMusicChartSongMostPlayed")]
    public class AppleMusicChartSongMostPlayedSongEntry
    {
        public string Storefront { get; set; }
        public int Position { get; set; }
        public long SongId { get; set; }
        public string ArtistName { get; set; }
        public string Name { get; set; }
        public DateTime Date { get; set; }
    }

    /// <summary>
    /// Not mapped to a table; holds the first date and position at which a track with this ISRC
    /// showed up in a playlist for a storefront.
    /// </summary>
    public class AppleMusicHistoricTrackSummary
    {
        public string Isrc { get; set; }
        public string PlaylistId { get; set; }

        public string Storefront { get; set; }

        public DateTime EarliestDate { get; set; }
        public int EarliestPosition { get; set; }
    }

    public class AppleMusicHistoricTracklistPosition
    {
        public DateTime Date { get; set; }
        public int Position { get; set; }
        /// <summary>
        /// Lets a position be read relative to the playlist size, e.g. position 3 of 50 tracks.
        /// </summary>
        public int TotalTracks { get; set; }
    }

    public static class AppleMusicHistoricTrackSummaryExt
    {
        /// <summary>
        /// SpecifyKind relabels the value without shifting the clock, so 10:00 read from the
        /// database stays 10:00 but is treated as UTC; null items pass through unchanged.
        /// </summary>
        public static AppleMusicHistoricTrackSummary DateToUtc(this AppleMusicHistoricTrackSummary item)
        {
            if (item != null)
            {
                item.EarliestDate = DateTime.SpecifyKind(item.EarliestDate, DateTimeKind.Utc);
            }
            return item;
        }

        public static IEnumerable<AppleMusicHistoricTrackSummary> DateToUtc(
            this IEnumerable<AppleMusicHistoricTrackSummary> items)
        {
            if (items != null && items.Any())
            {
                foreach (var item in items)
                {
                    // Items are changed in place and the same sequence is returned, so callers can
                    // chain the call.
                    item.DateToUtc();
                }
            }
            return items;
        }
    }

    [TableName("tblAppleMusicChartMusicVideoEntry")]
    public class AppleMusicChartMusicVideoEntry : IAppleMusicChartEntry
    {
        public int ChartId { get; set; }
        public int Position { get; set; }
        public long MusicVideoId { get; set; }
        public string Name { get; set; }
        public string ArtistName { get; set; }
    }
}
