/*
 * Checks that one file of newline-delimited stream records is turned into totals, device counts,
 * per-playlist figures, newly seen playlists and track metadata. The file holds four JSON records
 * and then an empty line; the total of four shows the empty line is not counted as a stream.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Sony.Norraro.SpotifyAnalytics;
using Sony.Norraro.SpotifyAnalytics.Models;
using Xunit;

namespace Norraro.Tests
{
    public class AnalyticsTests
    {
        [Fact]
        public async Task StreamsFileIsAggregatedPerSourceDeviceAndSonyPlaylist()
        {
            var file = Path.GetTempFileName();
            File.WriteAllLines(file, new[]
            {
                "{\"user_id\":\"u1\",\"source_uri\":\"spotify:playlist:sony\",\"track_id\":\"t1\",\"source\":\"others_playlist\",\"device_type\":\"mobile\",\"os\":\"iOS\"}",
                "{\"user_id\":\"u2\",\"source_uri\":\"spotify:playlist:sony\",\"track_id\":\"t2\",\"source\":\"others_playlist\",\"device_type\":\"desktop\",\"os\":\"Windows\"}",
                "{\"user_id\":\"u1\",\"source_uri\":\"spotify:playlist:new\",\"track_id\":\"t1\",\"source\":\"others_playlist\",\"device_type\":\"mobile\",\"os\":\"iOS\"}",
                "{\"user_id\":\"u1\",\"source_uri\":\"\",\"track_id\":\"t3\",\"source\":\"search\",\"device_type\":\"tablet\",\"os\":\"android\"}",
                ""
            });
            // Only t1 has extra track data, so TrackInformation is checked for t1's track URI and
            // its ISRC.
            var tracks = new ConcurrentDictionary<string, AdditionalTrackData>();
            tracks["t1"] = new AdditionalTrackData { TrackUri = "spotify:track:t1", ISRC = "SEAAA0000001" };
            // The sony playlist URI is both known and mapped to a market, so its two streams count
            // as local. The new playlist URI is in neither collection and is expected to show up
            // in NewPlaylists.
            var input = new AnalysisInputData
            {
                AllPlaylistUris = new List<string> { "spotify:playlist:sony" },
                SonyPlaylistsByMarket = new Dictionary<string, string> { ["spotify:playlist:sony"] = "SE" }
            };

            var result = await new SpotifyAnalyticsAnalyzer().AnalyzeStreamsMarketDataFileAsync(file, tracks, "se", new System.DateTime(2024, 5, 1), input);

            var streams = result.StreamInformation;
            // Traced through the four records: u1 and u2 are the two unique users, the first and
            // third records are mobile, and only the fourth has source search.
            Assert.Equal(4, streams.TotalStreams);
            Assert.Equal(2, streams.StreamsFromLocalSonyPlaylists);
            Assert.Equal(2, streams.UniqueUsers);
            Assert.Equal(2, streams.DeviceMobileStreams);
            Assert.Equal(1, streams.UniqueUsersSourceSearch);
            // Two distinct users, u1 and u2, streamed from the sony playlist.
            Assert.Equal(2, result.PlaylistStreamInformation["spotify:playlist:sony"].UniqueUsers);
            Assert.Equal(new[] { "spotify:playlist:new" }, result.NewPlaylists.Keys);
            Assert.Equal("SEAAA0000001", result.TrackInformation["spotify:track:t1"].ISRC);
        }
    }
}
