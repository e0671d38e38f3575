/*
 * Carries one market's overview figures as a plain data object. It holds user and stream counts
 * for 28-day and 56-day windows, split into all activity, playlist activity, and activity on the
 * owned-playlist subsets.
 */
namespace Sony.Norraro.AdminAPI.Modules.AppleMusic
{
    public class AppleMusicMarketAnalyticsOverviewViewModel
    {
        public string MarketCode { get; set; }

        /// <summary>
        /// Every count is a nullable long, so a figure that is not available can be left null and
        /// told apart from a real zero.
        /// </summary>
        public long? PlaylistCount { get; set; }

        public long? MarketOwnedSonyPlaylistUsers28Days { get; set; }

        public long? MarketOwnedSonyPlaylistUsers56Days { get; set; }

        public long? MarketOwnedSonyPlaylistStreams28Days { get; set; }

        public long? MarketOwnedSonyPlaylistStreams56Days { get; set; }

        public long? SonyPlaylistUsers28Days { get; set; }

        public long? SonyPlaylistUsers56Days { get; set; }

        public long? SonyPlaylistStreams28Days { get; set; }

        public long? SonyPlaylistStreams56Days { get; set; }

        public long? Streams28Days { get; set; }

        public long? Streams56Days { get; set; }

        public long? PlaylistStreams28Days { get; set; }

        public long? PlaylistStreams56Days { get; set; }

        public long? Users28Days { get; set; }

        public long? Users56Days { get; set; }

        public long? PlaylistUsers28Days { get; set; }

        public long? PlaylistUsers56Days { get; set; }
    }
}
