/*
 * Apple Music playlist with an owner and a per-country record of past tracklist occurrences: days
 * in the playlist and first and last dates.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Sony.Norraro.Utility.Serialization;

namespace Sony.Norraro.AdminAPI.ViewModels.AppleMusic
{
    [Serializable]
    public class AppleMusicTracklistHistoryViewModel :
        global::Sony.Norraro.AppleMusic.Data.AppleMusicPlaylist,
        IAppleMusicPlaylistWithOwner
    {
        public List<AppleMusicPreviousTracklistOccuranceViewModel> Countries { get; set; }
        public BuzzOwnerViewModel Owner { get; set; }

        long? IAppleMusicPlaylistWithOwner.CuratorId
        {
            get => CuratorId;
            set => CuratorId = value;
        }
    }
    
    /// <summary>
    /// LatestDate and EarliestDate are non-nullable, so an unset one holds DateTime.MinValue; both
    /// go through DateNoTimeConverter for JSON.
    /// </summary>
    public class AppleMusicPreviousTracklistOccuranceViewModel
    {
        public string CountryCode { get; set; }
        public int DaysInPlaylist { get; set; }
        [JsonConverter(typeof(DateNoTimeConverter))]
        public DateTime LatestDate { get; set; }
        [JsonConverter(typeof(DateNoTimeConverter))]
        public DateTime EarliestDate { get; set; }
    }
}
