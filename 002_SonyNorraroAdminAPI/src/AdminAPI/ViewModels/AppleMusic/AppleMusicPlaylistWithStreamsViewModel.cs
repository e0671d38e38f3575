/*
 * Owned Apple Music playlist with stream totals over 56, 28, 14 and 7 days and latest, meeting
 * IAppleMusicPlaylistStreams.
 */
using System;

namespace Sony.Norraro.AdminAPI.ViewModels.AppleMusic
{
    [Serializable]
    public class AppleMusicPlaylistWithStreamsViewModel : AppleMusicPlaylistViewModel, IAppleMusicPlaylistStreams
    {
        public long Streams56Days { get; set; }
        public long Streams28Days { get; set; }
        public long Streams14Days { get; set; }
        public long Streams7Days { get; set; }
        public long StreamsLatest { get; set; }

        /// <summary>
        /// Day counts are ints beside long totals; nothing here links them.
        /// </summary>
        public int StreamDays56Days { get; set; }
        public int StreamDays28Days { get; set; }
        public int StreamDays14Days { get; set; }
        public int StreamDays7Days { get; set; }
    }
}
