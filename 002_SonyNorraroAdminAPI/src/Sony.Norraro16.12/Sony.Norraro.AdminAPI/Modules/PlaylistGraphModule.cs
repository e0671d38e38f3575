/*
 * Builds graph data of streaming counts for the current application's Spotify region, reading from
 * the analytics manager over a date range that defaults to the 30 days ending today. Each handler
 * takes its region code from CurrentApplication, answers BadRequest when there is none, maps
 * region codes to application names for series labels, and returns its view model as JSON. The
 * percentage handler joins per-day market rows with account-wide stream summaries. The unique and
 * total handlers share one method that sums either unique users or total streams per market and
 * day.
 */
using MoreLinq;
using Nancy;
using Newtonsoft.Json;
using Sony.Norraro.AdminAPI.ViewModels;
using Sony.Norraro.AdminAPI.ViewModels.Graph;
using Sony.Norraro.Applications;
using Sony.Norraro.Applications.Managers;
using Sony.Norraro.ContentManagement;
using Sony.Norraro.Contracts.Definitions;
using Sony.Norraro.Contracts.Entities;
using Sony.Norraro.Globalization;
using Sony.Norraro.Playlists.Managers;
using Sony.Norraro.SpotifyAnalytics;
using Sony.Norraro.SpotifyAnalytics.Data;
using Sony.Norraro.SpotifyWebAPI;
using Sony.Norraro.Utility.Extensions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Sony.Norraro.AdminAPI.Modules
{
    public partial class PlaylistGraphModule : BaseModule
    {
        async Task<object> GetMarketCategoryStreamsPercentage(dynamic _)
        {
            var market = string.Empty;
            // A missing or unparsable query date falls back to a default here, so a request with
            // no dates covers today minus 30 days through today.
            var startDate = (DateTime?)this.GetDate((string)Request.Query.startDate) ?? DateTime.Today.AddDays(-30);
            var endDate = ((DateTime?)this.GetDate((string)Request.Query.endDate)) ?? DateTime.Today;
            var buzzCategory = this.GetBuzzCategoryFromRequest(Request);

            if (CurrentApplication == null)
            {
                return HttpStatusCode.BadRequest;
            }

            market = CurrentApplication.SpotifyRegionCode;

            // DistinctBy keeps one application per region code so that ToDictionary does not throw
            // on duplicate keys when several applications share a region.
            var apps = applicationInstanceManager.GetApplications().DistinctBy(a => a.SpotifyRegionCode).ToDictionary(a => a.SpotifyRegionCode, b => b.Name);

            // The buzz category enum is passed as its integer value to filter the market rows.
            var marketStreams = await _spotifyAnalyticsManager.GetMarketPlaylistStreamsAsync(SpotifyAnalyticsAccount.NorraroRegionalAccount, market, startDate, endDate, (int)buzzCategory);

            // These summary rows cover the whole account for the range and are searched by date
            // inside the loop below.
            var allStreams = spotifyAnalyticsManager.GetStreamSummary(SpotifyAnalyticsAccount.NorraroRegionalAccount, startDate, endDate);

            var result = new StreamsPercentageGraphViewModel()
            {
                Series = new List<StreamPercentageSeriesViewModel>(),
                Filter = new StreamsFilter()
                {
                    StartDate = startDate,
                    EndDate = endDate,
                }
            };
            var series = new StreamPercentageSeriesViewModel()
            {
                CountryCode = market,
                MarketName = apps.GetValueOrDefault(market),
                Entries = new List<GraphEntry<StreamPercentage>>()
            };

            // Each date group yields at most one graph entry.
            foreach (var marketStreamsDate in marketStreams.GroupBy(p => p.Date))
            {
                int? streamsPlaylist = null;
                int? streams = null;
                int localListStreams = 0;
                int listStreams = 0;

                // For the "_gl" region, every summary row and every market row for the date is
                // summed. Other regions use only the first matching row of each.
                if (market.Equals("_gl", StringComparison.InvariantCultureIgnoreCase))
                {
                    var playlistStreams = allStreams.Where(t => t.Date == marketStreamsDate.Key).ToList();

                    if (playlistStreams.Any())
                    {
                        streamsPlaylist = playlistStreams.Sum(t => t.SourcePlaylist);
                        streams = playlistStreams.Sum(t => t.TotalStreams);
                    }

                    localListStreams = marketStreamsDate.Sum(t => t.LocalListStreams);
                    listStreams = marketStreamsDate.Sum(t => t.TotalListStreams);
                }
                else
                {
                    // If no summary row matches the date, both counts stay null and the day is
                    // skipped by the check below.
                    var marketStream = allStreams.FirstOrDefault(t => t.Date == marketStreamsDate.Key);
                    streamsPlaylist = marketStream?.SourcePlaylist;
                    streams = marketStream?.TotalStreams;

                    var localStreams = marketStreamsDate.FirstOrDefault();
                    if (localStreams != null)
                    {
                        localListStreams = localStreams.LocalListStreams;
                        listStreams = localStreams.TotalListStreams;
                    }
                }

                // Days are kept only when both playlist-source streams and total streams are
                // positive, so the divisions below never divide by zero. For example, 50 local
                // list streams over 200 playlist streams gives 25.
                if (streamsPlaylist.HasValue && streams.HasValue && streamsPlaylist > 0 && streams > 0)
                {
                    series.Entries.Add(new GraphEntry<StreamPercentage>()
                    {
                        Date = marketStreamsDate.Key,
                        Value = new StreamPercentage()
                        {
                            TotalStreams = streams.Value,
                            PlaylistSourceStreams = streamsPlaylist.Value,
                            LocalListStreams = localListStreams,
                            TotalListStreams = listStreams,
                            LocalListStreamsOfPlaylistStreams = (100 * ((1.0 * localListStreams) / streamsPlaylist)) ?? 0,
                            TotalListStreamsOfPlaylistStreams = (100 * ((1.0 * listStreams) / streamsPlaylist)) ?? 0,
                            LocalListStreamsOfTotalStreams = (100 * (((1.0 * localListStreams) / streams))) ?? 0,
                            TotalListStreamsOfTotalStreams = (100 * ((1.0 * listStreams) / streams)) ?? 0,
                        }
                    });
                }
            }

            // The series is added only when at least one day qualified, so an empty Series list
            // means no usable data for the range.
            if (series.Entries.Any())
            {
                result.Series.Add(series);
            }

            // Overall percentages divide the summed list streams by the summed TotalStreams of
            // every kept entry, not by playlist-source streams.
            var totalListStreams = result.Series.SelectMany(p => p.Entries).Sum(p => p.Value.TotalListStreams);
            var allLocalListStreams = result.Series.SelectMany(p => p.Entries).Sum(p => p.Value.LocalListStreams);
            var allStreamsPlaylists = result.Series.SelectMany(p => p.Entries).Sum(p => p.Value.TotalStreams);

            // With no kept entries the sum is zero, and both overall percentages keep their
            // default values.
            if (allStreamsPlaylists > 0)
            {
                result.LocalNorraroStreamsPercentageOfAllStreams = 100 * ((1.0 * allLocalListStreams) / allStreamsPlaylists);
                result.TotalNorraroStreamsPercentageOfAllStreams = 100 * ((1.0 * totalListStreams) / allStreamsPlaylists);
            }

            return Response.AsJson(result);
        }

        Task<object> GetUniqueUserStreams(dynamic _)
        {
            // Passing true makes the shared method sum UniqueUsers instead of TotalStreams.
            return GetTotalOrUniqueStreams(_, true);
        }

        Task<object> GetTotalUserStreams(dynamic _)
        {
            return GetTotalOrUniqueStreams(_, false);
        }

        /// <summary>
        /// Unlike the percentage handler, no days are dropped here, and the summed value comes
        /// straight from the fetched rows.
        /// </summary>
        async Task<object> GetTotalOrUniqueStreams(dynamic _, bool uniqueUsers)
        {
            var market = string.Empty;
            var startDate = (DateTime?)this.GetDate(Request.Query.startDate) ?? DateTime.Today.AddDays(-30);
            var endDate = ((DateTime?)this.GetDate(Request.Query.endDate)) ?? DateTime.Today;
            var buzzCategory = this.GetBuzzCategoryFromRequest(Request);

            if (CurrentApplication == null)
            {
                return HttpStatusCode.BadRequest;
            }

            market = CurrentApplication.SpotifyRegionCode;

            var apps = applicationInstanceManager.GetApplications().DistinctBy(a => a.SpotifyRegionCode).ToDictionary(a => a.SpotifyRegionCode, b => b.Name);

            // These rows may span several market codes, and each code becomes its own series
            // below.
            var streamSummary = await _spotifyAnalyticsManager.GetMarketCategoryStreamsAsync(SpotifyAnalyticsAccount.NorraroRegionalAccount, market, startDate, endDate, (int)buzzCategory);

            var result = new StreamsSeriesGraphViewModel()
            {
                Series = streamSummary.GroupBy(p => p.MarketCode).Select(p => new StreamsSeriesViewModel()
                {
                    CountryCode = p.Key,
                    MarketName = apps.GetValueOrDefault(p.Key),
                    Entries = p.GroupBy(d => d.Date).Select(e => new GraphEntry<int>()
                    {
                        Date = e.Key,
                        Value =
                        uniqueUsers ? e.Sum(t => t.UniqueUsers) : e.Sum(t => t.TotalStreams)
                    }).OrderBy(e => e.Date).ToList()
                }).ToList()
            };

            return Response.AsJson(result);
        }
    }
}
