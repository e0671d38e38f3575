/*
 * Tests Spotify link parsing, the stored playlist track list and change log, and the chart summary
 * built from weekly chart rows. The database tests use GUIDs as playlist ids, market codes and
 * ISRCs, so rows left by earlier runs cannot match. The chart test inserts chart rows directly and
 * registers each week as an available chart as it goes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MySql.Data.MySqlClient;
using Sony.Norraro.Contracts.Entities;
using Sony.Norraro.Core.SpotifyCharts;
using Sony.Norraro.Core.SpotifyCharts.Data;
using Sony.Norraro.Database;
using Sony.Norraro.Playlists.Models;
using Sony.Norraro.Playlists.Spotify;
using Sony.Norraro.Playlists.Spotify.Model;
using Sony.Norraro.SpotifyWebAPI.Model;
using Xunit;

namespace Norraro.Tests
{
    public class SpotifyTests
    {
        [Fact]
        public void LinksOfEveryFormGiveTheirIds()
        {
            // The web URL and the user-scoped URI must both give the same playlist id.
            Assert.Equal("37i9dQZF1DX0", new SpotifyLink("https://open.spotify.com/playlist/37i9dQZF1DX0").ExtractPlaylistID());
            Assert.Equal("37i9dQZF1DX0", new SpotifyLink("spotify:user:spotify:playlist:37i9dQZF1DX0").ExtractPlaylistID());
            Assert.Equal("spotify", new SpotifyLink("spotify:user:spotify:playlist:37i9dQZF1DX0").ExtractSpotifyPlaylistUserName());
            Assert.Equal("https://open.spotify.com/track/4uLU6h", SpotifyLink.FromTrackId("4uLU6h").Url);
            // A bare user name comes back as a lower-cased user URI.
            Assert.Equal("spotify:user:someone", SpotifyLink.ParseUserLink("SomeOne").Uri);
            // An album link has no track id, so the result is null and no exception is thrown.
            Assert.Null(new SpotifyLink("spotify:album:1A2B").ExtractTrackID());
            Assert.True(SpotifyLink.FromPlaylistId("abc").IsPlaylist());
        }

        [Fact]
        public async Task TracklistIsReplacedAndChangesAreFoundByUri()
        {
            var manager = Services.Get<SpotifyPlaylistManager>();
            var added = new DateTime(2024, 3, 1, 10, 0, 0);
            var playlistId = Guid.NewGuid().ToString("N");
            await manager.SetSpotifyTrackList(playlistId, new List<UpdatePlaylistTrack>
            {
                new UpdatePlaylistTrack { Track = new GeneralSpotifyTrack { Id = "t1" }, PlaylistIndex = 0, Added = added },
                new UpdatePlaylistTrack { Track = new GeneralSpotifyTrack { Id = "t2" }, PlaylistIndex = 1 }
            });
            // The second call replaces the list instead of appending to it, so only t3 is left.
            await manager.SetSpotifyTrackList(playlistId, new List<UpdatePlaylistTrack>
            {
                new UpdatePlaylistTrack { Track = new GeneralSpotifyTrack { Id = "t3" }, PlaylistIndex = 0, Added = added, EarliestAdded = added }
            });
            var tracks = await manager.GetTrackListAsync(playlistId);
            Assert.Equal("t3", Assert.Single(tracks).Track.Id);
            // EarliestAdded is read back exactly as it was passed in.
            Assert.Equal(added, tracks[0].EarliestAdded);

            await manager.SavePlaylistChangeAsync(playlistId, added, PlaylistChangeType.Name, "Old", "New");
            // The change is looked up by the playlist's web URL, not its bare id, and the test
            // expects it to be found under that id.
            var change = Assert.Single(await manager.GetPlaylistChangesAsync("https://open.spotify.com/playlist/" + playlistId));
            Assert.Equal(PlaylistChangeType.Name, change.ChangeType);
            Assert.Equal("New", change.NewValue);
        }

        [Fact]
        public async Task ChartSummaryGivesEntryPeakCurrentAndPreviousPositions()
        {
            var manager = Services.Get<SpotifyChartsManager>();
            var weeks = new[] { new DateTime(2024, 1, 5), new DateTime(2024, 1, 12), new DateTime(2024, 1, 19) };
            // Traced: the weeks give positions 40, 3 and 7. Entry is week 1 at 40, peak is 3 in
            // week 2, current is 7 from the latest week, and previous is 3 from the week before
            // it.
            var positions = new[] { 40, 3, 7 };
            var market = Guid.NewGuid().ToString("N");
            var isrc = Guid.NewGuid().ToString("N");
            using (var connection = DatabaseHandler.GetOpenConnection())
            {
                for (var i = 0; i < weeks.Length; i++)
                {
                    var command = new MySqlCommand("INSERT INTO tblSpotifyCharts (Market, Date, Position, Link, Songname, Artistname, Streams, Isrc, RegionalOrViral, DailyOrWeekly) VALUES (@market, @date, @position, 'https://open.spotify.com/track/x', 'Song', 'Artist', 1000, @isrc, 0, 1)", connection);
                    command.Parameters.AddWithValue("@date", weeks[i]);
                    command.Parameters.AddWithValue("@position", positions[i]);
                    command.Parameters.AddWithValue("@market", market);
                    command.Parameters.AddWithValue("@isrc", isrc);
                    command.ExecuteNonQuery();
                    // Each week is registered as available right after its row is inserted.
                    await manager.SetAvailableChartAsync(market, weeks[i], SpotifyChartsListType.Regional, SpotifyChartsTimeWindow.Weekly, 1);
                }
            }

            // The result is keyed by market, and this ISRC must have exactly one summary under it.
            var summary = Assert.Single((await manager.GetChartSummaryForTrackAsync(isrc))[market]);
            Assert.Equal(weeks[0], summary.EntryDate);
            Assert.Equal(40, summary.EntryPosition);
            Assert.Equal(3, summary.PeakPosition);
            Assert.Equal(weeks[1], summary.PeakDate);
            Assert.Equal(7, summary.CurrentPosition);
            Assert.Equal(3, summary.PreviousPosition);
        }
    }
}
