/*
 * Editorial playlist view model that carries mapped entity fields, theme settings, attribute
 * metrics and stream summary counts. Because it implements IStreamSummaryViewModel,
 * FillStreamsAsync can set its Global and Local stream and listener fields. The helper's attribute
 * step fills the subscriber, track, follower-change and audio values.
 */
using Sony.Norraro.AdminAPI.ViewModels.PlaylistCuration;
using Sony.Norraro.Utility;
using System;
using System.Collections.Generic;

namespace Sony.Norraro.AdminAPI.ViewModels
{
    public class EditorialPlaylistViewModel : IStreamSummaryViewModel
    {
        public int? Id { get; set; }

        /// <summary>
        /// Null while Id is unset; otherwise CleanName appends an underscore and the Id to the slug
        /// of Name, so Id 42 gives the slug followed by "_42".
        /// </summary>
        public string ExternalId
        {
            get
            {
                if(Id != null)
                {
                    return this.CleanName((int)Id, this.Name);
                }

                return null;
            }
        }

        public string Name { get; set; }

        public string SpotifyLink { get; set; }

        public int Priority { get; set; }

        public int PriorityLevel { get; set; }

        public string ImageFileName { get; set; }

        public bool Active { get; set; }

        /// <summary>
        /// Unsigned; the helper casts Followers to uint when it is present and otherwise leaves the
        /// mapped value.
        /// </summary>
        public uint Subscribers { get; set; }

        public uint PreviousSubscribers { get; set; }

        public string SpotifyImageFileName { get; set; }

        public string DisplayName { get; set; }

        public string CountryCode { get; set; }

        public bool ThemeActive { get; set; }

        public string BackgroundColor { get; set; }

        public string HeaderBackgroundColor { get; set; }

        public string AccentColor { get; set; }

        public string TextColor { get; set; }

        public string Description { get; set; }

        public string HeaderImageUrl { get; set; }

        public string SpotifyDescription { get; set; }

        public IEnumerable<string> Tags { get; set; }

        public IEnumerable<string> Artists { get; set; }

        private string CleanName(int id, string name)
        {
            return TextUtility.GenerateSlug(name) + "_" + id;
        }

        /// <summary>
        /// Kept as text because the helper writes the Changed time in the round-trip "O" format.
        /// </summary>
        public string TracksLastAdded { get; set; }

        public int TracksAddedInWeek { get; set; }

        public int TracksAddedToday { get; set; }

        public int TrackDuration { get; set; }

        public int TracksCount { get; set; }

        /// <summary>
        /// Stays null when the attributes hold no value for it.
        /// </summary>
        public long? FollowerChange7 { get; set; }

        public long? FollowerChange15 { get; set; }

        public long? FollowerChange30 { get; set; }

        public double? SonyPercentage { get; set; }

        public double? Energy { get; set; }
        public double? Hotness { get; set; }

        public double? Tempo { get; set; }
        public int? BuzzCategoryId { get; set; }

        /// <summary>
        /// These stay null until FillStreamsAsync finds rows for the playlist; the Local fields
        /// also need a row for the requested market.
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
        public string OwnerDisplayName { get; set; }
        public string OwnerUsername { get; set; }
    }
}
