using Sony.Norraro.Contracts.Definitions;
using Sony.Norraro.PlaylistSynchronization.Data;
using System;
using System.Collections.Generic;

namespace Sony.Norraro.AdminAPI.Modules
{
    /// <summary>
    /// Model for passing a Playlist Synchronization that will be returned to the user for admin purposes.
    /// </summary>
    public class PlaylistSynchronizationViewModel
    {
        /// <summary>
        /// Whether the synchronization has been activated.
        /// </summary>
        public bool Active { get; set; }
        /// <summary>
        /// Unique id of the application associated with the playlist synchronization.
        /// </summary>
        public int ApplicationId { get; set; }
        /// <summary>
        /// Date/time that the playlist synchronization was created.
        /// </summary>
        public DateTime CreatedAt { get; set; }
        /// <summary>
        /// How the field for the description should be synchronized.
        /// </summary>
        public FieldCopyMode DescriptionCopyMode { get; set; }
        /// <summary>
        /// Media which should be inserted into the target playlist.
        /// </summary>
        public List<InsertMedia> InsertMedia { get; set; }
        /// <summary>
        /// Unique id of the music service of the source playlist.
        /// </summary>
        public int FromMusicServiceId { get; set; }
        /// <summary>
        /// Unique id of the playlist to be pulled from.
        /// </summary>
        public string FromPlaylistId { get; set; }
        /// <summary>
        /// Type of service of the source playlist.
        /// </summary>
        public ServiceType FromServiceType { get; set; }
        /// <summary>
        /// Unique id of the synchronization.
        /// </summary>
        public int Id { get; set; }
        /// <summary>
        /// Unique id of the playlist to be created or updated.
        /// </summary>
        public string ToPlaylistId { get; set; }
        /// <summary>
        /// The source playlist description field.
        /// </summary>
        public string Description { get; set; }
        /// <summary>
        /// Date/time that the playlist synchronization was last updated.
        /// </summary>
        public DateTime LastUpdated { get; set; }
        /// <summary>
        /// Title of the source playlist.
        /// </summary>
        public string SourceTitle { get; set; }
        /// <summary>
        /// URL to the image of the source playlist.
        /// </summary>
        public string SourceImage { get; set; }
        /// <summary>
        /// Total number of tracks in the source playlist.
        /// </summary>
        public int SourceTrackCount { get; set; }
        /// <summary>
        /// How the title field should be synchronized.
        /// </summary>
        public FieldCopyMode TitleCopyMode { get; set; }
        /// <summary>
        /// The number of tracks that will be synchronized between the source playlist and the target playlist.
        /// </summary>
        public int SynchronizedTrackCount { get; set; }
        /// <summary>
        /// Unique id of the service account that was used to create the playlist.
        /// </summary>
        public int ToServiceAccountId { get; set; }
        /// <summary>
        /// The source playlist title field.
        /// </summary>
        public string Title { get; set; }
    }
}
