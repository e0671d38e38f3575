/*
 * Data holder for one song row in an Apple Music chart, implementing IAppleMusicChartEntry so
 * chart code can treat it as a chart entry.
 */
using System.Collections.Generic;
using Sony.Norraro.AppleMusic.Data;

namespace Sony.Norraro.AdminAPI.Modules.AppleMusic
{
    public class AppleMusicChartSongEntryViewModel : IAppleMusicChartEntry
    {
        public int Position { get; set; }
        public long SongId { get; set; }
        public string TrackName { get; set; }
        public string ArtistName { get; set; }
        public string Isrc { get; set; }
        /// <summary>
        /// Nullable, so an entry can have no comparison position at all, as distinct from a numeric
        /// one.
        /// </summary>
        public int? ComparisonPosition { get; set; }
        public List<AppleMusicArtistReference> Artists { get; set; }
        public string ArtworkUrl { get; set; }
    }
}
