/*
 * Playlist row for curation screens, implementing IStreamSummaryViewModel with global and local
 * stream and user counts.
 */
namespace Sony.Norraro.AdminAPI.ViewModels.PlaylistCuration
{
    using System;
    using System.Collections.Generic;

    public class PlaylistCurationPlaylistItemViewModel : IStreamSummaryViewModel
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public int? BuzzCategoryId { get; set; }
        public string BuzzCategoryName { get; set; }
        public string CountryCode { get; set; }
        public long? Followers { get; set; }
        public string SpotifyImageFileName { get; set; }
        public string SpotifyLink { get; set; }
        /// <summary>
        /// Markets holds integer ids, unlike the string CountryCode; it is null unless assigned.
        /// </summary>
        public IEnumerable<int> Markets { get; set; }
        public DateTime? TrackLatestAdded { get; set; }
        /// <summary>
        /// Global and local stream and user counts each come in 28-day, 7-day and latest windows;
        /// all are int?, so an unset count stays null rather than reading as zero.
        /// </summary>
        public int? GlobalStreams28days { get; set; }
        public int? GlobalStreams7days { get; set; }
        public int? GlobalStreamsLatest { get; set; }
        public int? GlobalUsers28days { get; set; }
        public int? GlobalUsers7days { get; set; }
        public int? GlobalUsersLatest { get; set; }
        public int? LocalStreams28days { get; set; }
        public int? LocalStreams7days { get; set; }
        public int? LocalStreamsLatest { get; set; }
        public int? LocalUsers28days { get; set; }
        public int? LocalUsers7days { get; set; }
        public int? LocalUsersLatest { get; set; }
        public DateTime? LatestStreamsDate { get; set; }
        /// <summary>
        /// TrackPreviouslyAdded is nullable, leaving three states.
        /// </summary>
        public bool? TrackPreviouslyAdded { get; set; }

    }
}
