/*
 * Contract for a playlist's stream summary, keyed by its Spotify link. It pairs global and local
 * stream and user counts over 28 days, 7 days and latest, and adds the date of the latest streams.
 * Only display labels are declared.
 */
using Sony.Norraro.Contracts.Definitions;
using System.ComponentModel;
using System;

namespace Sony.Norraro.AdminAPI.ViewModels.PlaylistCuration
{
    public interface IStreamSummaryViewModel
    {
        #region Properties

        [DisplayName("Spotify Link")]
        string SpotifyLink { get; set; }

        /// <summary>
        /// Each count is an int?, so a missing figure stays distinct from a real zero; the global
        /// and local groups follow the same 28 day, 7 day and latest pattern.
        /// </summary>
        [DisplayName("global streams 28 days")]
        int? GlobalStreams28days { get; set; }

        [DisplayName("global streams 7 days")]
        int? GlobalStreams7days { get; set; }

        [DisplayName("global streams latest")]
        int? GlobalStreamsLatest { get; set; }

        [DisplayName("global users 28 days")]
        int? GlobalUsers28days { get; set; }

        [DisplayName("global users 7 days")]
        int? GlobalUsers7days { get; set; }

        [DisplayName("global users latest")]
        int? GlobalUsersLatest { get; set; }

        [DisplayName("local streams 28 days")]
        int? LocalStreams28days { get; set; }

        [DisplayName("local streams 7 days")]
        int? LocalStreams7days { get; set; }

        [DisplayName("local streams latest")]
        int? LocalStreamsLatest { get; set; }

        [DisplayName("local users 28 days")]
        int? LocalUsers28days { get; set; }

        [DisplayName("local users 7 days")]
        int? LocalUsers7days { get; set; }

        [DisplayName("local users latest")]
        int? LocalUsersLatest { get; set; }

        /// <summary>
        /// Nullable as well, so a summary with no stream data can leave the date unset.
        /// </summary>
        [DisplayName("latest streams date")]
        DateTime? LatestStreamsDate { get; set; }

        #endregion
    }
}
