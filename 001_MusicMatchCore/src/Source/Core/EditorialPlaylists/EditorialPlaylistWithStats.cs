/*
 * Bundles an editorial playlist with its daily stats. It exposes the two most recent follower
 * counts, found by sorting the stats by date descending. Null stats, or too few of them, give 0.
 */
namespace Sony.Norraro.Core.EditorialPlaylists
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Sony.Norraro.Contracts.Entities;

    [Serializable]
    public class EditorialPlaylistWithStats
    {
        public EditorialPlaylist Playlist { get; set; }

        public List<PlaylistStat> Stats { get; set; }

        public uint LatestSubscribers => this.SubscribersAt(0);

        public uint SecondLatestSubscribers => this.SubscribersAt(1);

        private uint SubscribersAt(int position)
        {
            return this.Stats?.OrderByDescending(s => s.Date).Skip(position).Select(s => s.Subscribers).FirstOrDefault() ?? 0;
        }
    }
}
