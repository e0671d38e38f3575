/*
 * Pairs a playlist with a track placement (position, added times and position change) and the
 * playlist owner. It also carries local, global and market stream and user counts and subscriber
 * counts over several periods. It extends SpotifyPlaylistViewModel and repeats the counts of
 * SpotifyPlaylistWithStreamsAndFollowersItemViewModel.
 */
using System;

namespace Sony.Norraro.AdminAPI.ViewModels
{
#pragma warning disable 1591
    /// <summary>
    /// Warning 1591, a missing XML comment on a public member, is turned off above this line and
    /// never restored, so it stays off for the rest of the file.
    /// </summary>
    [Serializable]
    public class SpotifyPlaylistWithTrackItemViewModel : SpotifyPlaylistViewModel
    {
        /// <summary>
        /// Position is a plain int and reads as 0 when unset, while PositionChange and
        /// PositionChangeDate are nullable and can be absent.
        /// </summary>
        public int Position { get; set; }
        /// <summary>
        /// A missing added time is null here rather than DateTime.MinValue.
        /// </summary>
        public DateTime? Added { get; set; }
        public DateTime? EarliestAdded { get; set; }
        /// <summary>
        /// Null unless set; BuzzOwnerViewModelHelper returns null for a null user.
        /// </summary>
        public BuzzOwnerViewModel Owner { get; set; }
        public int LocalStreams56Days { get; set; }
        public int LocalStreams28Days { get; set; }
        public int LocalStreams14Days { get; set; }
        public int LocalStreams7Days { get; set; }
        public int LocalStreamsLatest { get; set; }
        public int LocalUsers56Days { get; set; }
        public int LocalUsers28Days { get; set; }
        public int LocalUsers14Days { get; set; }
        public int LocalUsers7Days { get; set; }
        public int LocalUsersLatest { get; set; }
        public double? LocalStreamsPerUser56Days { get; set; }
        public double? LocalStreamsPerUser28Days { get; set; }
        public double? LocalStreamsPerUser14Days { get; set; }
        public double? LocalStreamsPerUser7Days { get; set; }
        public double? LocalStreamsPerUserLatest { get; set; }
        public int GlobalStreams56Days { get; set; }
        public int GlobalStreams28Days { get; set; }
        public int GlobalStreams14Days { get; set; }
        public int GlobalStreams7Days { get; set; }
        public int GlobalStreamsLatest { get; set; }
        public int GlobalUsers56Days { get; set; }
        public int GlobalUsers28Days { get; set; }
        public int GlobalUsers14Days { get; set; }
        public int GlobalUsers7Days { get; set; }
        public int GlobalUsersLatest { get; set; }
        public int? MarketStreams56Days { get; set; }
        public int? MarketStreams28Days { get; set; }
        public int? MarketStreams14Days { get; set; }
        public int? MarketStreams7Days { get; set; }
        public int? MarketStreamsLatest { get; set; }
        public int? MarketUsers56Days { get; set; }
        public int? MarketUsers28Days { get; set; }
        public int? MarketUsers14Days { get; set; }
        public int? MarketUsers7Days { get; set; }
        public int? MarketUsersLatest { get; set; }
        public int? Subscribers1Day { get; set; }
        public int? Subscribers7Days { get; set; }
        public int? Subscribers14Days { get; set; }
        public int? Subscribers28Days { get; set; }
        public int? Subscribers56Days { get; set; }
        public int? PositionChange { get; set; }
        public int StreamDaysInPeriod7Day { get; set; }
        public int StreamDaysInPeriod14Day { get; set; }
        public int StreamDaysInPeriod28Day { get; set; }
        public int StreamDaysInPeriod56Day { get; set; }
        public DateTime? PositionChangeDate { get; set; }
    }
}
