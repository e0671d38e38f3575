/*
 * Response for one analyzed playlist. It holds the playlist's tracks, the playlist's own details
 * and a Percentage figure.
 */
using System;
using System.Collections.Generic;

namespace Sony.Norraro.AdminAPI.Modules.AnalyzePlaylist.ViewModels
{
    public class SonyTracksResponse
    {
        public string PlaylistUri { get; set; }
        public IEnumerable<SonyTrackViewModel> Tracks { get; set; }
        public double Percentage { get; set; }
        /// <summary>
        /// Null when no added date is available.
        /// </summary>
        public DateTime? TracksLastAdded { get; set; }
        public string Name { get; set; }
        public string ImageUrl { get; set; }
        public int Followers { get; set; }
        public string Description { get; set; }
        /// <summary>
        /// Nullable: not every playlist has a buzz category.
        /// </summary>
        public int? BuzzCategoryId { get; set; }
        public string UserDisplayName { get; set; }
        public string UserId { get; set; }
    }
}
