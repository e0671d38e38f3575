/*
 * Plain settable record of one playlist with no behavior; Serializable lets runtime serializers
 * persist it.
 */
using System;

namespace Sony.Norraro.AppleMusic.Data
{
    [Serializable]
    public class AppleMusicPlaylist
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Artwork { get; set; }
        public string PlaylistType { get; set; }
        /// <summary>
        /// Nullable, so a playlist may carry no curator id.
        /// </summary>
        public long? CuratorId { get; set; }
        public string CuratorType { get; set; }
        public bool Removed { get; set; }
        public DateTime? LatestUpdate { get; set; }
    }
}
