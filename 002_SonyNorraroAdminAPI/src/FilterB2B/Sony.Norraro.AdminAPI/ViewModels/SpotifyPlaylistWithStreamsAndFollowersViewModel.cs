/*
 * Holds a playlist's local stream and user counts, per-user ratios, averages, stream-day counts
 * and subscriber counts over several period lengths, as a serializable extension of
 * SpotifyPlaylistViewModel. Unlike the item view models, it carries no owner and no global or
 * market figures.
 */
using System;

namespace Sony.Norraro.AdminAPI.ViewModels
{
    [Serializable]
    public class SpotifyPlaylistWithStreamsAndFollowersViewModel : SpotifyPlaylistViewModel
    {

        public int LocalStreams56Days { get; set; }
        public int LocalStreams28Days { get; set; }
        public int LocalStreams14Days { get; set; }
        public int LocalStreams7Days { get; set; }
        public int LocalStreamsLatest { get; set; }
        public double? LocalStreamsPerUser56Days { get; set; }
        public double? LocalStreamsPerUser28Days { get; set; }
        public double? LocalStreamsPerUser14Days { get; set; }
        public double? LocalStreamsPerUser7Days { get; set; }
        public double? LocalStreamsPerUserLatest { get; set; }
        public int LocalUsers56Days { get; set; }
        public int LocalUsers28Days { get; set; }
        public int LocalUsers14Days { get; set; }
        public int LocalUsers7Days { get; set; }
        public int LocalUsersLatest { get; set; }
        /// <summary>
        /// Averages are non-nullable doubles, so an unset average reads as 0 and cannot be told
        /// apart from a real zero.
        /// </summary>
        public double LocalAverageStreams56Days { get;set;}
        public double LocalAverageStreams28Days { get; set; }
        public double LocalAverageStreams14Days { get; set; }
        public double LocalAverageStreams7Days { get; set; }
        public double LocalAverageUsers56Days { get; set; }
        public double LocalAverageUsers28Days { get; set; }
        public double LocalAverageUsers14Days { get; set; }
        public double LocalAverageUsers7Days { get; set; }
        /// <summary>
        /// These names end in a plural Days and are declared in 7, 56, 28, 14 order, while the item
        /// view models use StreamDaysInPeriod7Day and similar names.
        /// </summary>
        public int StreamDaysInPeriod7Days { get; set; }
        public int StreamDaysInPeriod56Days { get; set; }
        public int StreamDaysInPeriod28Days { get; set; }
        public int StreamDaysInPeriod14Days { get; set; }
        public int? Subscribers1Day { get; set; }
        public int? Subscribers7Days { get; set; }
        public int? Subscribers14Days { get; set; }
        public int? Subscribers28Days { get; set; }
        public int? Subscribers56Days { get; set; }
    }
}
