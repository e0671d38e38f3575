/*
 * Apple Music playlist data with an owner, playlist-wide and local stream totals, and a list of
 * per-country tracklist entries. Each country entry carries its own stream totals through
 * IAppleMusicPlaylistStreams along with position and add-date details.
 */
using System;
using System.Collections.Generic;

namespace Sony.Norraro.AdminAPI.ViewModels.AppleMusic
{
    [Serializable]
    public class AppleMusicPlaylistWithTrackViewModel : global::Sony.Norraro.AppleMusic.Data.AppleMusicPlaylist, IAppleMusicPlaylistStreams, IAppleMusicPlaylistWithOwner
    {
        public BuzzOwnerViewModel Owner { get; set; }

        public long Streams56Days { get; set; }
        public long Streams28Days { get; set; }
        public long Streams14Days { get; set; }
        public long Streams7Days { get; set; }
        public long StreamsLatest { get; set; }

        public int StreamDays56Days { get; set; }
        public int StreamDays28Days { get; set; }
        public int StreamDays14Days { get; set; }
        public int StreamDays7Days { get; set; }
        
        /// <summary>
        /// Local counts mirror the five stream fields and four day counts above, over the same
        /// windows; nothing here relates the two groups.
        /// </summary>
        public long LocalStreams56Days { get; set; }
        public long LocalStreams28Days { get; set; }
        public long LocalStreams14Days { get; set; }
        public long LocalStreams7Days { get; set; }
        public long LocalStreamsLatest { get; set; }

        public int LocalStreamDays56Days { get; set; }
        public int LocalStreamDays28Days { get; set; }
        public int LocalStreamDays14Days { get; set; }
        public int LocalStreamDays7Days { get; set; }

        /// <summary>
        /// No constructor creates Countries, so it is null until assigned.
        /// </summary>
        public List<AppleMusicTracklistWithTrackInfoViewModel> Countries { get; set; }

        /// <summary>
        /// Explicit interface member: it reads and writes the inherited CuratorId, which must be
        /// long? for these assignments to compile, so both views share one value.
        /// </summary>
        long? IAppleMusicPlaylistWithOwner.CuratorId
        {
            get => CuratorId;
            set => CuratorId = value;
        }
    }

    /// <summary>
    /// One country's tracklist entry: current and earliest position and add date, playlist size and
    /// position change, plus its own stream totals.
    /// </summary>
    public class AppleMusicTracklistWithTrackInfoViewModel : IAppleMusicPlaylistStreams
    {
        public int TrackPosition { get; set; }
        public int PlaylistTrackCount { get; set; }
        public string CountryCode { get; set; }
        public DateTime? Added { get; set; }
        public int? EarliestPosition { get; set; }
        public DateTime? EarliestAdded { get; set; }

        public long Streams56Days { get; set; }
        public long Streams28Days { get; set; }
        public long Streams14Days { get; set; }
        public long Streams7Days { get; set; }
        public long StreamsLatest { get; set; }

        public int StreamDays56Days { get; set; }
        public int StreamDays28Days { get; set; }
        public int StreamDays14Days { get; set; }
        public int StreamDays7Days { get; set; }

        public int? PositionChange { get; set; }
        public DateTime? PositionChangeDate { get; set; }
        public DateTime? TracksLastAdded { get; set; }
    }
}
