/*
 * Serves two JSON graph endpoints for one playlist, each over a date window read from the
 * startDate and endDate query values. The browse graph turns the playlist id into its legacy URI
 * and fetches browse placements for that URI. It then groups them by market and category into
 * series, naming them from categories loaded for the markets found. The Sony percentage graph
 * loads historic track counts per market. From these it builds three parallel series: Sony tracks,
 * total tracks, and the Sony share as a percentage. Both responses echo the filter used, so
 * callers can see the window the defaults produced.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Nancy;
using Nancy.ModelBinding;
using Newtonsoft.Json;
using Nancy.Metadata.Modules;
using Nancy.Metadata.Swagger;
using Nancy.Metadata.Swagger.Attributes;
using Nancy.Security;
using Sony.Norraro.AdminAPI.ApiConsumers;
using Sony.Norraro.AdminAPI.ViewModels;
using Sony.Norraro.AdminAPI.ViewModels.Graph;
using Sony.Norraro.Applications;
using Sony.Norraro.Buzz;
using Sony.Norraro.Contracts;
using Sony.Norraro.Contracts.Definitions;
using Sony.Norraro.Globalization;
using Sony.Norraro.Globalization.Interfaces;
using Sony.Norraro.Playlists.Spotify;
using Sony.Norraro.SpotifyAnalytics;
using MusicMatch.Core;
using Sony.Norraro.AdminAPI.Utility;
using Sony.Norraro.AppleMusic;
using Sony.Norraro.AppleMusic.BestOfTheWeek;
using Sony.Norraro.AppleMusic.Playlists;
using Sony.Norraro.AppleMusic.Playlists.Data;
using Sony.Norraro.Core.SpotifyBrowse.Data;
using Sony.Norraro.SpotifyBrowse.Services.Database;
using Sony.Norraro.SpotifyPlaylists;
using Sony.Norraro.Utility.Extensions;

namespace Sony.Norraro.AdminAPI.Modules
{
    public partial class PlaylistGraphModule: BaseModule
    {
        
        /// <returns></returns>
        private async Task<object> GetBrowseGraphAsync(ISpotifyPlaylistManager spotifyPlaylistManager)
        {
            var playlistId = Request.GetRequiredPlaylistId();
            // Browse data is queried by the legacy URI rather than the id, so the id is translated
            // first; the filter returns both.
            var playlistUri = await spotifyPlaylistManager.GetLegacyUriAsync(playlistId);
            // A missing or unparsed startDate falls back to 30 days before today, and endDate
            // falls back to today, so the default window is the last 30 days.
            DateTime startDate = GetDate((string)Request.Query.startDate) ?? DateTime.Today.AddDays(-30);
            DateTime endDate = GetDate((string)Request.Query.endDate) ?? DateTime.Today;

            var items = await _spotifyBrowseManager.GetSpotifyBrowsePlaylistsAsync(playlistUri, startDate, endDate);
            // Categories are looked up only for markets that appear in the results; an empty
            // result asks for no markets.
            var markets = items.Select(p => p.Market).Distinct().ToList();
            List<SpotifyBrowseCategory> categories = await GetBrowseCategories(markets);

            var model = new BrowseGraphViewModel
            {
                Series = items
                    .GroupBy(p => new { p.Market, p.CategoryId })
                    .Select(g => BuildBrowseSeries(g.Key.Market, g.Key.CategoryId, g, categories))
                    .ToList(),
                Filter = new BrowseFilter
                {
                    StartDate = startDate,
                    EndDate = endDate,
                    PlaylistId = playlistId,
                    PlaylistUri = playlistUri
                }
            };

            return Response.AsJson(model, HttpStatusCode.OK);
        }

        /// <returns></returns>
        private async Task<object> GetSonyPercentageGraphAsync()
        {
            var playlistId = Request.GetRequiredPlaylistId();
            DateTime startDate = GetDate((string)Request.Query.startDate) ?? DateTime.Today.AddDays(-30);
            DateTime endDate = GetDate((string)Request.Query.endDate) ?? DateTime.Today;

            // Each returned item holds one market's dated counts; the list is enumerated three
            // times below, so all three series share the same market order.
            var trackCounts = await _historicTrackListManager.GetHistoricPlaylistTrackCount(playlistId, startDate, endDate);

            var model = new SonyPercentageGraphViewModel
            {
                Filter = new SonyPercentageFilter
                {
                    EndDate = endDate,
                    StartDate = startDate,
                    PlaylistId = playlistId
                },
                SonyTracksSeries = trackCounts.Select(p => new TrackAmountSeriesViewModel
                {
                    CountryCode = p.Market,
                    Entries = p.TrackCounts.Select(t => new GraphEntry<int> { Date = t.Date, Value = t.SonyTracks }).ToList()
                }).ToList(),
                TotalTracksSeries = trackCounts.Select(p => new TrackAmountSeriesViewModel
                {
                    CountryCode = p.Market,
                    Entries = p.TrackCounts.Select(t => new GraphEntry<int> { Date = t.Date, Value = t.TotalTracks }).ToList()
                }).ToList(),
                SonyPercentageSeries = trackCounts.Select(p => new TrackPercentageSeriesViewModel
                {
                    CountryCode = p.Market,
                    Entries = p.TrackCounts.Select(t => new GraphEntry<double>
                    {
                        Date = t.Date,
                        Value = t.TotalTracks == 0 ? 0d : Math.Round((double)t.SonyTracks / t.TotalTracks * 100, 2)
                    }).ToList()
                }).ToList()
            };

            return Response.AsJson(model, HttpStatusCode.OK);
        }
    }
}
