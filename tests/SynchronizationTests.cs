/*
 * Checks how the YouTube synchronizer picks one video for a track from search results, even when
 * the track name carries a suffix after a dash. The test expects karaoke and cover uploads to be
 * passed over and a video whose id is in the official-channel map to win. Without the map, the
 * live fan upload is taken.
 */
using System.Collections.Generic;
using Sony.Norraro.PlaylistSynchronization;
using Sony.Norraro.PlaylistSynchronization.Synchronizer;
using Sony.Norraro.YouTube.Api;
using Xunit;

namespace Norraro.Tests
{
    public class SynchronizationTests
    {
        private static SearchItem Video(string id, string title, string channel) =>
            new SearchItem { id = new Id { videoId = id }, snippet = new Snippet { title = title, channelTitle = channel, channelId = id } };

        [Fact]
        public void YouTubeMatchSkipsKaraokeAndCoversAndPrefersTheOfficialChannel()
        {
            var synchronizer = Services.Get<YoutubeSynchronizer>();
            var track = new GenericTrack { Name = "Dancing On My Own - Radio Edit", Artists = new List<string> { "Robyn" } };
            var videos = new List<SearchItem>
            {
                Video("a", "Robyn - Dancing On My Own (Karaoke)", "RobynVEVO"),
                Video("b", "Dancing On My Own cover", "Coverz"),
                Video("c", "Robyn - Dancing On My Own (live)", "Fan uploads"),
                Video("d", "Robyn - Dancing On My Own", "RobynChannel")
            };

            Assert.Equal("d", synchronizer.MatchVideos(videos, new Dictionary<string, string> { ["d"] = "Robyn Official" }, track).id.videoId);
            Assert.Equal("c", synchronizer.MatchVideos(videos, new Dictionary<string, string>(), track).id.videoId);
            // With only the karaoke and cover videos left, no match is returned.
            Assert.Null(synchronizer.MatchVideos(videos.GetRange(0, 2), new Dictionary<string, string>(), track));
        }
    }
}
