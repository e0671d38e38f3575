/*
 * Contract for Apple Music playlist view models exposing stream totals over 56, 28, 14 and 7 day
 * windows plus the latest figure, with JSON names and display labels for each.
 */
using System.ComponentModel;
using Newtonsoft.Json;
using Sony.Norraro.Contracts.Definitions;

namespace Sony.Norraro.AdminAPI.ViewModels.AppleMusic
{
    public interface IAppleMusicPlaylistStreams
    {
        #region Properties

        [JsonProperty("streams56Days")]
        [DisplayName("56 Day Streams")]
        long Streams56Days { get; set; }

        [JsonProperty("streams28Days")]
        [DisplayName("28 Day Streams")]
        long Streams28Days { get; set; }

        [JsonProperty("streams14Days")]
        [DisplayName("14 Day Streams")]
        long Streams14Days { get; set; }

        [JsonProperty("streams7Days")]
        [DisplayName("7 Day Streams")]
        long Streams7Days { get; set; }

        [JsonProperty("streamsLatest")]
        [DisplayName("Latest Streams")]
        long StreamsLatest { get; set; }

        /// <summary>
        /// Stream-day counts cover the same 56, 28, 14 and 7 day windows as the totals above, but
        /// as int rather than long, and they have no latest value.
        /// </summary>
        [JsonProperty("streamDays56Days")]
        [DisplayName("56 Day Stream Days")]
        int StreamDays56Days { get; set; }

        [JsonProperty("streamDays28Days")]
        [DisplayName("28 Day Stream Days")]
        int StreamDays28Days { get; set; }

        [JsonProperty("streamDays14Days")]
        [DisplayName("14 Day Stream Days")]
        int StreamDays14Days { get; set; }

        [JsonProperty("streamDays7Days")]
        [DisplayName("7 Day Stream Days")]
        int StreamDays7Days { get; set; }
        #endregion
    }
}
