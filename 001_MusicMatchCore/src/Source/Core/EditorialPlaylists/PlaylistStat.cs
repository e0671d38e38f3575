/*
 * Carries one playlist's subscriber count for a date and region, and is marked Serializable.
 */
namespace Sony.Norraro.Core.EditorialPlaylists
{
    using System;

    [Serializable]
    public class PlaylistStat
    {
        public string PlaylistId { get; set; }

        public uint Subscribers { get; set; }

        public DateTime Date { get; set; }

        public string Region { get; set; }
    }
}
