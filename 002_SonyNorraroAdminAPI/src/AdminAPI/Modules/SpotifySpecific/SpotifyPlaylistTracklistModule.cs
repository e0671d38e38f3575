using Nancy;
using Nancy.Security;
using Sony.Norraro.AdminAPI.Utility;
using Sony.Norraro.Applications;
using Sony.Norraro.AppleMusic;
using Sony.Norraro.ContentManagement;
using Sony.Norraro.Contracts;
using Sony.Norraro.Contracts.Definitions;
using Sony.Norraro.Contracts.Entities;
using Sony.Norraro.Playlists.Spotify;
using Sony.Norraro.Playlists.Spotify.Model;
using Sony.Norraro.SpotifyImages;
using Sony.Norraro.SpotifyWebAPI;
using Sony.Norraro.Utility;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Sony.Norraro.AdminAPI.Modules.SpotifySpecific
{
    public partial class SpotifyPlaylistTracklistModule : BaseModule
    {
        private async Task<object> GetAvailableHistoricTrackListDatesAsync(dynamic parameters, CancellationToken cancellationToken)
        {
            var playlistId = Request.GetRequiredPlaylistId();
            Dictionary<DateTime, DateTime> availableDates = await _historicTrackListManager.GetAvailableHistoricTrackListDatesAsync(playlistId, null);
            var datesByDay = availableDates.ToDictionary(
                d => d.Key.Year + "-" + d.Key.Month.ToString("D2") + "-" + d.Key.Day.ToString("D2"),
                d => d.Value);
            return Response.AsJson(datesByDay, HttpStatusCode.OK);
        }

        public partial class TrackPlaylistSummaryViewModel
        {
            public IEnumerable<TrackPlaylistOwnerCountViewModel> PlaylistCountByIsrc { get; set; }
            public IEnumerable<TrackPlaylistOwnerCountViewModel> PlaylistCountByTrackId { get; set; }

            public IEnumerable<TrackPlaylistOwnerSubscribersViewModel> PlaylistSubscribersByIsrc { get; set; }
            public IEnumerable<TrackPlaylistOwnerSubscribersViewModel> PlaylistSubscribersByTrackId { get; set; }

            public int TotalPlaylistSubscribersByIsrc { get; set; }
            public int TotalPlaylistSubscribersByTrackId { get; set; }

            public int TotalPlaylistCountByTrackId { get; set; }
            public int TotalPlaylistCountByIsrc { get; set; }
        }

        public class TrackPlaylistChangeViewModel
        {
            public string TrackId { get; set; }
            public string Isrc { get; set; }
            public TrackPlaylistChangeDateViewModel StartDate { get; set; }
            public TrackPlaylistChangeDateViewModel EndDate { get; set; }
            public IEnumerable<TrackPlaylistOwnerAddedRemovedViewModel> PlaylistChangesByIsrc { get; set; }
            public int TotalAdded { get; set; }
            public int TotalRemoved { get; set; }
        }

        public class TrackPlaylistChangeDateViewModel
        {
            public DateTime? Date { get; set; }
            public IEnumerable<TrackPlaylistOwnerCountViewModel> PlaylistCountByIsrc { get; set; }            
            public IEnumerable<TrackPlaylistOwnerSubscribersViewModel> PlaylistSubscribersByIsrc { get; set; }
            public int TotalPlaylistSubscribersByIsrc { get; set; }
            public int TotalPlaylistCountByIsrc { get; set; }
        }

        //Playlist counter having an Owner as a Category of Assets (Owner)
        public class TrackPlaylistOwnerCountViewModel
        {
            public BuzzCategoryViewModel Owner { get; set; }
            public int PlaylistCount { get; set; }
        }

        //Playlist counter having Subscribers as an addition to an Owner as a Category of Assets (Owner)
        public class TrackPlaylistOwnerSubscribersViewModel
        {
            public BuzzCategoryViewModel Owner { get; set; }
            public int Subscribers { get; set; }
        }

        //Playlist Removed Track count for having Owner as a Category of Assets (Owner)
        public class TrackPlaylistOwnerAddedRemovedViewModel
        {
            public BuzzCategoryViewModel Owner { get; set; }
            public int Added { get; set; }
            public int Removed { get; set; }
        }

        public class BuzzCategoryViewModel
        {
            public int? CategoryId { get; set; }
            public string CategoryName { get; set; }
        }

        public class TracklistViewModel
        {
            public Int32 Position { get; set; }
            public String TrackUri { get; set; }
            public String TrackName { get; set; }
            public String ArtistName { get; set; }
            public String ISRC { get; set; }
            public String AlbumName { get; set; }
            public Boolean IsSony { get; set; }

            /// <summary>
            /// Popularity of the track. The value will be between 0 and 100, with 100 being the most popular. The popularity of a track is a value between 0 and 100, with 100 being the most popular. The popularity is calculated from the total number of plays the track has had and how recent those plays are. Generally speaking, songs that are being played a lot now will have a higher popularity than songs that were played a lot in the past. Duplicate tracks (e.g. the same track from a single and an album) are rated independently. Artist and album popularity is derived from the popularity of the tracks.
            /// </summary>
            public Int32? Popularity { get; set; }

            public DateTime? Added { get; set; }
            public DateTime? EarliestAdded { get; set; }

            public String AlbumUri { get; set; }
            public String AlbumUpc { get; set; }
            public String AlbumImageUrl { get; set; }
            public String AlbumReleaseDate { get; set; }
            /// <summary>
            /// A URL to a 30 second preview (MP3 format) of the track.
            /// </summary>
            public String PreviewUrl { get; set; }


            /// <summary>
            /// Danceability describes how suitable a track is for dancing based on a combination of musical elements including tempo, rhythm stability, beat strength, and overall regularity. A value of 0.0 is least danceable and 1.0 is most danceable.
            /// </summary>
            public float? Danceability { get; set; }
            /// <summary>
            /// Energy is a measure from 0.0 to 1.0 and represents a perceptual measure of intensity and activity. Typically, energetic tracks feel fast, loud, and noisy. For example, death metal has high energy, while a Bach prelude scores low on the scale. Perceptual features contributing to this attribute include dynamic range, perceived loudness, timbre, onset rate, and general entropy.
            /// </summary>
            public float? Energy { get; set; }
            /// <summary>
            /// The estimated overall key of the track. Integers map to pitches using standard Pitch Class notation . E.g. 0 = C, 1 = C♯/D♭, 2 = D, and so on. If no key was detected, the value is -1.
            /// </summary>
            public Int32? AudioKey { get; set; }
            /// <summary>
            /// The overall loudness of a track in decibels (dB). Loudness values are averaged across the entire track.
            /// </summary>
            public float? Loudness { get; set; }
            /// <summary>
            /// Mode indicates the modality (major or minor) of a track, the type of scale from which its melodic content is derived. Major is represented by 1 and minor is 0.
            /// </summary>
            public Int32? AudioMode { get; set; }
            /// <summary>
            /// Speechiness detects the presence of spoken words in a track. The more exclusively speech-like the recording (e.g. talk show, audio book, poetry), the closer to 1.0 the attribute value. Values above 0.66 describe tracks that are probably made entirely of spoken words. Values between 0.33 and 0.66 describe tracks that may contain both music and speech, either in sections or layered, including such cases as rap music. Values below 0.33 most likely represent music and other non-speech-like tracks.
            /// </summary>
            public float? Speechiness { get; set; }
            /// <summary>
            /// A confidence measure from 0.0 to 1.0 of whether the track is acoustic. 1.0 represents high confidence the track is acoustic.
            /// </summary>
            public float? Acousticness { get; set; }
            /// <summary>
            /// Predicts whether a track contains no vocals. “Ooh” and “aah” sounds are treated as instrumental in this context. Rap or spoken word tracks are clearly “vocal”. The closer the instrumentalness value is to 1.0, the greater likelihood the track contains no vocal content. Values above 0.5 are intended to represent instrumental tracks, but confidence is higher as the value approaches 1.0.
            /// </summary>
            public float? Instrumentalness { get; set; }
            /// <summary>
            /// Detects the presence of an audience in the recording. Higher liveness values represent an increased probability that the track was performed live. A value above 0.8 provides strong likelihood that the track is live.
            /// </summary>
            public float? Liveness { get; set; }
            /// <summary>
            /// Describes the musical positiveness conveyed by a track. Tracks with high valence sound more positive (e.g. happy, cheerful, euphoric), while tracks with low valence sound more negative (e.g. sad, depressed, angry).
            /// </summary>
            public float? Valence { get; set; }   //value of which is from 0 to 1
            /// <summary>
            /// The overall estimated tempo of a track in beats per minute (BPM). In musical terminology, tempo is the speed or pace of a given piece and derives directly from the average beat duration.
            /// </summary>
            public float? Tempo { get; set; }     //value of which is a float
            /// <summary>
            /// List of artists
            /// </summary>
            public List<SpotifyArtistReferenceViewModel> Artists { get; set; }
            /// <summary>
            /// Sony Release identifier
            /// </summary>
            public SpotifyAnalyticsAccount? SonyRelease { get; set; }
        }

        [Serializable]
        public class HistoricTrackInPlaylistViewModel
        {
            /// <summary>
            /// Most recent tracklist snapshot no later than this date
            /// </summary>
            public DateTime EarliestTrackDate { get; set; }

            /// <summary>
            /// Most recent snapshot of tracklist date (could still be before the end date)
            /// </summary>
            public DateTime LatestTrackDate { get; set; }

            /// <summary>
            /// Playlist viewmodel
            /// </summary>
            public SpotifyPlaylistViewModel Playlist { get; set; }
        }

        [Serializable]
        public class SpotifyPlaylistViewModel
        {
            /// <summary>
            /// Playlist name.
            /// </summary>
            public string Name { get; set; }

            /// <summary>
            /// Playlist description.
            /// </summary>
            public string Description { get; set; }

            /// <summary>
            /// Playlist image file name.
            /// </summary>
            public string ImageFileName { get; set; }

            /// <summary>
            /// Playlist country code.
            /// </summary>
            public string CountryCode { get; set; }

            /// <summary>
            /// Playlist subscribers.
            /// </summary>
            public long? Subscribers { get; set; }

            /// <summary>
            /// Id of the buzz monitor category.
            /// </summary>
            public int? BuzzCategoryId { get; set; }

            /// <summary>
            /// The playlist link.
            /// </summary>
            public string SpotifyLink { get; set; }
        }
    }
}
