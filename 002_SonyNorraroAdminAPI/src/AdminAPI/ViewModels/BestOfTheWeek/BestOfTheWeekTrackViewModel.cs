/*
 * Describes a Best of the Week track with its artists and each playlist placement, held as
 * BestOfTheWeekTrackPlaylistReference.
 */
using System.Collections.Generic;
using Sony.Norraro.AppleMusic.BestOfTheWeek.Caching.Models;

namespace Sony.Norraro.AdminAPI.ViewModels.BestOfTheWeek
{
    public class BestOfTheWeekTrackViewModel
    {
        public string Isrc { get; set; }
        public string TrackId { get; set; }
        public IEnumerable<BestOfTheWeekArtistReference> Artists { get; set; }
        public string TrackName { get; set; }
        public int TopTenFeatureCount { get; set; }
        public string AlbumImageUrl { get; set; }
        /// <summary>
        /// Neither collection is created here, so both are null until assigned.
        /// </summary>
        public ICollection<BestOfTheWeekTrackPlaylistReference> Playlists { get; set; }
    }
}
