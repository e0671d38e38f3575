/*
 * Holds one synchronization setup as a PetaPoco row: the source playlist and service, the target
 * playlist and account, the copy modes for title and description, and the source and synchronized
 * track counts.
 */
using PetaPoco;
using System;
using Sony.Norraro.Contracts.Definitions;
using System.Collections.Generic;

namespace Sony.Norraro.PlaylistSynchronization.Data
{
    [TableName("tblPlaylistSynchronization")]
    [PrimaryKey("Id", autoIncrement = true)]
    public class PlaylistSynchronization
    {
        /// <summary>
        /// The key is auto-increment, so the database assigns this value on insert.
        /// </summary>
        public int Id { get; set; }
        public int ApplicationId { get; set; }
        public string FromPlaylistId { get; set; }
        public Contracts.Definitions.ServiceType FromServiceType { get; set; }
        public int FromMusicServiceId { get; set; }
        public string ToPlaylistId { get; set; }
        public int ToServiceAccountId { get; set; }
        public string Title { get; set; }
        public string Description { get; set; }
        public DateTime? LastUpdated { get; set; }
        public FieldCopyMode TitleCopyMode { get; set; }
        public FieldCopyMode DescriptionCopyMode { get; set; }
        public bool AppendTrackList { get; set; }
        public bool Active { get; set; }
        public DateTime CreatedAt { get; set; }
        public string SourceTitle { get; set; }
        public string SourceImage { get; set; }
        public int SourceTrackCount { get; set; }
        public int SynchronizedTrackCount { get; set; }
        public bool Error { get; set; }

        /// <summary>
        /// This is not a column, so PetaPoco neither reads nor writes it, and it stays null unless
        /// it is filled separately.
        /// </summary>
        [Ignore]
        public List<InsertMedia> InsertMedia { get; set; }
    }

    /// <summary>
    /// NoUpdate is 0, and None and KeepCurrentTarget are aliases of that value, so all three
    /// compare equal and default(FieldCopyMode) is NoUpdate.
    /// </summary>
    public enum FieldCopyMode
    {
        NoUpdate,
        UseSetting,
        CopySource,
        None = NoUpdate,
        KeepCurrentTarget = NoUpdate
    }

}
