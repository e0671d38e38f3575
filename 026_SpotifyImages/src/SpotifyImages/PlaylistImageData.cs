/*
 * PetaPoco row for one playlist's downloaded image, keyed by a caller-supplied playlist id rather
 * than a generated one.
 */
using PetaPoco;
using System;

namespace Sony.Norraro.SpotifyImages
{
    [Serializable]
    [TableName("tblSpotifyPlaylistImage")]
    [PrimaryKey("PlaylistId", autoIncrement = false)]
    public class PlaylistImageData
    {
        public string PlaylistId { get; set; }
        public string SpotifyImageUrl { get; set; }
        public string ETag { get; set; }
        public DateTime? LastModified { get; set; }
        public string ImageDataHash { get; set; }
        /// <summary>
        /// Read back by queries but left out of inserts and updates.
        /// </summary>
        [ResultColumn]
        public DateTime? Timestamp { get; set; }
    }
}
