/*
 * Registers Nancy GET routes that turn stream, listener, subscriber and track-count data into
 * dated chart series and return each result as a JSON string. Most routes read From and To from
 * the URL with DateTime.Parse and pull rows through the injected ApplicationInstanceManager. They
 * then group the rows by market, and by application name where applications are involved, and next
 * by date. Each date is reduced to a sum or a ratio of sums. Editorial-playlist routes first pair
 * each editorial playlist with every application listed in its RelatedApplicationsIds, while
 * market-wide routes read category summaries directly. Two helpers build the same series from a
 * given list of playlists in markets, and a second registration method adds routes that take only
 * a start date.
 */
using MoreLinq;
using Nancy;
using Nancy.Responses;
using Nancy.Security;
using Newtonsoft.Json;
using Sony.Norraro.AdminAPI.Authentication;
using Sony.Norraro.AdminAPI.ViewModels.Graph;
using Sony.Norraro.Contracts;
using Sony.Norraro.Contracts.Abstractions;
using Sony.Norraro.Contracts.Entities;
using Sony.Norraro.Core.Contracts.Abstractions.Routing;
using Sony.Norraro.Core.EditorialPlaylists;
using Sony.Norraro.Core.SpotifyBrowse.Data;
using Sony.Norraro.Playlists.Spotify;
using Sony.Norraro.SpotifyAnalytics.Data;
using Sony.Norraro.SpotifyAnalytics.Data.Abstractions;
using Sony.Norraro.Utility.Extensions;
using SpreadsheetLight;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Sony.Norraro.AdminAPI.Modules
{
    public partial class PlaylistGraphModule : BaseModule
    {

        #region Graph endpoint

        /// <summary>
        /// Registration happens when the module is constructed. Each lambda captures
        /// applicationInstanceManager and runs on every matching request, with p holding the
        /// captured {From} and {To} route segments as dynamic values, so the manager's methods are
        /// called again for each request.
        /// </summary>
        [JwtAuthentication("admin", "$.roles[*]")]
        public PlaylistGraphModule(IPlaylistInformationProvider playlistInformationProvider, IPlaylistTrackUsageProvider playlistTrackUsageProvider, ApplicationInstanceManager applicationInstanceManager)
        {
            // Average streams per unique user for editorial playlists, giving one series per
            // region code and application name with one point per date.
            Get[$"{Endpoints.Graph.EditorialPlaylists}{Endpoints.Graph.Streams}/{{From}}/{{To}}"] = p =>
            {
                // p.From is dynamic, so DateTime.Parse binds at run time. A segment it cannot read
                // raises FormatException before any data is fetched. No from <= to check is made;
                // the parsed values go straight to the data source.
                DateTime from = DateTime.Parse(p.From);
                DateTime to = DateTime.Parse(p.To);

                // Fetched once before the query, so every id lookup below searches this same
                // result rather than asking the manager per id.
                var applications = applicationInstanceManager.GetApplications();

                // Playlists with a null or empty RelatedApplicationsIds are skipped, and each
                // remaining playlist yields one pair per listed id. SingleOrDefault gives null for
                // an unknown id, and that pair is dropped next; it throws if two applications
                // share an id. Within a group only rows whose Market equals the group's region
                // code are kept, and groups left empty are removed so no blank series is emitted.
                // Each date's value is a ratio of sums: 300 streams over 100 users plus 100 over
                // 50 gives 400 / 150 ≈ 2.67, not the mean of 3 and 2.
                var playlistStatistics = applicationInstanceManager.GetViews()
                                                                   .SelectMany(v => v.EditorialPlaylists)
                                                                   .Where(v => !v.RelatedApplicationsIds
                                                                                 .IsNullOrEmpty())
                                                                   .SelectMany(c => c.RelatedApplicationsIds, (playlist, applicationId) => new
                                                                   {
                                                                       playlist.Uri,
                                                                       Application = applications.SingleOrDefault(a => a.Id == applicationId)
                                                                   })
                                                                   .Where(c => c.Application != null)
                                                                   .Select(c => new
                                                                   {
                                                                       c.Application.SpotifyRegionCode,
                                                                       c.Application.Name,
                                                                       Streams = c.Application.GetPlaylistStreamDataSummariesAndSetPlaylist(c.Uri, from, to),
                                                                   })
                                                                   .GroupBy(a => new { a.SpotifyRegionCode, a.Name })
                                                                   .Select(a => new
                                                                   {
                                                                       a.Key.SpotifyRegionCode,
                                                                       a.Key.Name,
                                                                       Streams = a.SelectMany(s => s.Streams).Where(w => w.Market == a.Key.SpotifyRegionCode)
                                                                   })
                                                                   .Where(c => !c.Streams.IsNullOrEmpty())
                                                                   .Select(a => new PlaylistStreamSummarySeriesViewModel
                                                                   {
                                                                       CountryCode = a.SpotifyRegionCode,
                                                                       ApplicationName = a.Name,
                                                                       Entries = a.Streams
                                                                                  .GroupBy(d => d.Date)
                                                                                  .Select(e => new GraphEntry<double>
                                                                                  {
                                                                                      Date = e.Key,
                                                                                      Value = e.Sum(t => t.TotalStreams) / (double)e.Sum(t => t.UniqueUsers)
                                                                                  })
                                                                                  .OrderBy(e => e.Date)
                                                                                  .ToList()
                                                                   })
                                                                   .ToList();

                // The list is serialized by hand, and the string is returned as the response body.
                string str = JsonConvert.SerializeObject(playlistStatistics);

                return str;
            };

            // Returns the same editorial series as the streams route, followed by one seed series
            // per linked application built from market-level local category summaries and flagged
            // with ApplicationIsSeed.
            Get[$"{Endpoints.Graph.EditorialPlaylists}{Endpoints.Graph.ListenerStreams}/{{From}}/{{To}}"] = p =>
            {
                // Parsed exactly as in the streams route, with the same FormatException on an
                // unreadable segment.
                DateTime from = DateTime.Parse(p.From);
                DateTime to = DateTime.Parse(p.To);

                var applications = applicationInstanceManager.GetApplications();

                // Left as a deferred query and enumerated twice below, once per series list. The
                // pairing, the SingleOrDefault lookups and the null filter therefore run again on
                // the second pass over the same GetViews() result.
                var editorialPlaylists = applicationInstanceManager.GetViews()
                                                                   .SelectMany(v => v.EditorialPlaylists)
                                                                   .Where(v => !v.RelatedApplicationsIds
                                                                                 .IsNullOrEmpty())
                                                                   .SelectMany(c => c.RelatedApplicationsIds, (playlist, applicationId) => new
                                                                   {
                                                                       playlist.Uri,
                                                                       Application = applications.SingleOrDefault(a => a.Id == applicationId)
                                                                   })
                                                                   .Where(c => c.Application != null);

                // Same pipeline as the streams route, giving streams per unique user per date for
                // each region and application name, sorted by date.
                var playlistStatistics = editorialPlaylists.Select(c => new
                {
                    c.Application.SpotifyRegionCode,
                    c.Application.Name,
                    Streams = c.Application.GetPlaylistStreamDataSummariesAndSetPlaylist(c.Uri, from, to),
                })
                .GroupBy(a => new { a.SpotifyRegionCode, a.Name })
                .Select(a => new
                {
                    a.Key.SpotifyRegionCode,
                    a.Key.Name,
                    Streams = a.SelectMany(s => s.Streams).Where(w => w.Market == a.Key.SpotifyRegionCode)
                })
                .Where(c => !c.Streams.IsNullOrEmpty())
                .Select(a => new PlaylistStreamSummarySeriesViewModel
                {
                    CountryCode = a.SpotifyRegionCode,
                    ApplicationName = a.Name,
                    Entries = a.Streams
                               .GroupBy(d => d.Date)
                               .Select(e => new GraphEntry<double>
                               {
                                   Date = e.Key,
                                   Value = e.Sum(t => t.TotalStreams) / (double)e.Sum(t => t.UniqueUsers)
                               })
                               .OrderBy(e => e.Date)
                               .ToList()
                })
                .ToList();

                // Each playlist-application pair calls
                // MarketPlaylistLocalCategoryStreamDataSummaries for its application whatever the
                // playlist, so an application linked to N playlists is queried N times. If those
                // calls return the same rows, both sums scale by N and the ratio is unchanged: 3 ×
                // 900 listener streams over 3 × 300 listeners is still 3.0. Only applications
                // linked to at least one editorial playlist appear in these seed series.
                var seedListStreams = editorialPlaylists.Select(c => new
                {
                    c.Application.SpotifyRegionCode,
                    c.Application.Name,
                    Streams = c.Application.MarketPlaylistLocalCategoryStreamDataSummaries(from, to),
                })
                .GroupBy(a => new { a.SpotifyRegionCode, a.Name })
                .Select(a => new
                {
                    a.Key.SpotifyRegionCode,
                    a.Key.Name,
                    Streams = a.SelectMany(s => s.Streams).Where(w => w.Market == a.Key.SpotifyRegionCode)
                })
                .Where(c => !c.Streams.IsNullOrEmpty())
                .Select(a => new PlaylistStreamSummarySeriesViewModel
                {
                    CountryCode = a.SpotifyRegionCode,
                    ApplicationName = a.Name,
                    ApplicationIsSeed = true,
                    Entries = a.Streams
                               .GroupBy(d => d.Date)
                               .Select(e => new GraphEntry<double>
                               {
                                   Date = e.Key,
                                   Value = e.Sum(t => t.TotalListenerStreams) / (double)e.Sum(t => t.TotalUniqueListeners)
                               })
                               .OrderBy(e => e.Date)
                               .ToList()
                })
                .ToList();

                // Copies the editorial list so the seed series can be appended. The JSON array
                // lists all editorial series first, then all seed series.
                var editorialAndSeedData = playlistStatistics.ToList();

                editorialAndSeedData.AddRange(seedListStreams);

                string str = JsonConvert.SerializeObject(editorialAndSeedData);

                return str;
            };

            // Builds per-application editorial stream totals grouped by SourcePlaylist. For every
            // application it also builds a daily split of local against non-local list streams.
            // Both kinds are returned as StreamPercentage points in one array.
            Get[$"{Endpoints.Graph.EditorialPlaylists}{Endpoints.Graph.ListenerStreams}{Endpoints.Graph.ListenerStreamsIndexUrl}/{{From}}/{{To}}"] = p =>
            {
                DateTime from = DateTime.Parse(p.From);
                DateTime to = DateTime.Parse(p.To);

                var applications = applicationInstanceManager.GetApplications();

                // Unlike the two routes above, the pairs are grouped by application name and
                // region code before any data is fetched. Each group therefore holds every
                // playlist URI linked to one application.
                var editorialPlaylistListenerStreknams = applicationInstanceManager.GetViews()
                                                                   .SelectMany(v => v.EditorialPlaylists)
                                                                   .Where(v => !v.RelatedApplicationsIds
                                                                                 .IsNullOrEmpty())
                                                                   .SelectMany(c => c.RelatedApplicationsIds, (playlist, applicationId) => new
                                                                   {
                                                                       playlist.Uri,
                                                                       Application = applications.SingleOrDefault(a => a.Id == applicationId)
                                                                   })
                                                                   .Where(c => c.Application != null)
                                                                   .GroupBy(c => new
                                                                   {
                                                                       c.Application.Name,
                                                                       c.Application.SpotifyRegionCode
                                                                   });

                // Within each group, every playlist's summaries are fetched, filtered to the
                // group's market and regrouped by SourcePlaylist. Each point is
                // StreamPercentage(0, summed TotalStreams, 0), dated by ToDate() on that
                // SourcePlaylist key. The keys are already unique, so the second GroupBy yields
                // one element per group and SelectMany passes its points through unchanged. Groups
                // with no points are dropped, and points are not sorted by date here.
                var playlistStatistics = editorialPlaylistListenerStreknams.Select(c => new
                {
                    c.Key.SpotifyRegionCode,
                    c.Key.Name,
                    Streams = 
                        c.SelectMany(a => a
                                .Application
                                .GetPlaylistStreamDataSummariesAndSetPlaylist(a.Uri, from, to)
                                .Where(w => w.Market == c.Key.SpotifyRegionCode))
                            .GroupBy(d => d.SourcePlaylist)
                            .Select(r => new GraphEntry<StreamPercentage>
                            {
                                Value = new StreamPercentage(0, r.Sum(s => s.TotalStreams), 0),
                                Date = r.Key.ToDate()
                            })
                })
                .GroupBy(a => new { a.SpotifyRegionCode, a.Name })
                .Select(a => new
                {
                    a.Key.SpotifyRegionCode,
                    a.Key.Name,
                    Streams = a.SelectMany(s => s.Streams)
                })
                .Where(c => !c.Streams.IsNullOrEmpty())
                .Select(a => new StreamPercentageSeriesViewModel
                {
                    CountryCode = a.SpotifyRegionCode,
                    ApplicationName = a.Name,
                    Entries = a.Streams.ToList()
                })
                .ToList();

                // Runs over every application returned by GetApplications, not only those linked
                // to editorial playlists. Each application's local category summaries are filtered
                // to its own market, then grouped by region, name and date so each date yields one
                // point. Foreign streams are total minus local: 1000 total with 400 local gives
                // LocalStreams 400 and ForeignStreams 600, stored as StreamPercentage(400, 600,
                // 0). The query is deferred and runs when AddRange enumerates it.
                var seedListStreams =
                    from data in
                        (from app in applications
                         from streamData in app.MarketPlaylistLocalCategoryStreamDataSummaries(@from, to)
                         where streamData.Market == app.SpotifyRegionCode
                         select new
                         {
                             // Only the fields the daily sums need are carried into the grouping.
                             SpotifyRegionCode = app.SpotifyRegionCode,
                             Name = app.Name,
                             Date = streamData.Date,
                             TotalListStreams = streamData.TotalListStreams,
                             LocalListStreams = streamData.LocalListStreams
                         }).GroupBy(g => new { g.SpotifyRegionCode, g.Name, g.Date })
                         .Select(g => new
                         {
                             SpotifyRegionCode = g.Key.SpotifyRegionCode,
                             Name = g.Key.Name,
                             Date = g.Key.Date,
                             ForeignStreams = g.Sum(m => m.TotalListStreams) - g.Sum(m => m.LocalListStreams),
                             LocalStreams = g.Sum(m => m.LocalListStreams)
                         })
                     group data by new { data.SpotifyRegionCode, data.Name } into g
                     select new StreamPercentageSeriesViewModel
                     {
                         // ApplicationIsSeed is set here and left at its default in the editorial
                         // series. It is the only field that separates the two when region code
                         // and name coincide.
                         CountryCode = g.Key.SpotifyRegionCode,
                         ApplicationName = g.Key.Name,
                         ApplicationIsSeed = true,
                         Entries = (from entries in g.Select(d => new GraphEntry<StreamPercentage>
                         {
                             Value = new StreamPercentage(d.LocalStreams, d.ForeignStreams, 0),
                             Date = d.Date
                         })
                                    select entries).ToList()
                     };

                // Editorial series come first in the combined array. AddRange enumerates the
                // deferred seed query at this point, so an exception from the data source surfaces
                // here.
                var seedAndEditorialView = playlistStatistics.ToList();

                seedAndEditorialView.AddRange(seedListStreams);

                string str = JsonConvert.SerializeObject(seedAndEditorialView);

                return str;
            };

            // Subscriber counts per market from the playlist statistics within the inclusive
            // From..To range.
            Get[$"{Endpoints.Graph.EditorialPlaylists}{Endpoints.Graph.Count}/{{From}}/{{To}}"] = p =>
            {
                DateTime from = DateTime.Parse(p.From);
                DateTime to = DateTime.Parse(p.To);

                // Both bounds are inclusive. A To parsed from a date-only string is midnight, so
                // rows later that day fall outside if Date carries a time. Each statistic row
                // becomes its own point with no per-date summing, so two rows for one market and
                // date give two points. Subscribers is cast to int to fit GraphEntry<int>.
                var playlistStatistics = applicationInstanceManager.GetPlaylistStatistics()
                                                                   .Where(w => w.Date >= from && w.Date <= to)
                                                                   .GroupBy(g => g.Market)
                                                                   .Select(a => new PlaylistStatSeriesViewModel
                                                                   {
                                                                       CountryCode = a.Key,
                                                                       Entries = a.Select(d => new GraphEntry<int>
                                                                       {
                                                                           Date = d.Date,
                                                                           Value = (int)d.Subscribers
                                                                       })
                                                                                  .OrderBy(e => e.Date)
                                                                                  .ToList()
                                                                   })
                                                                   .ToList();

                // Series are serialized in the order GroupBy produced the markets.
                string str = JsonConvert.SerializeObject(playlistStatistics);

                return str;
            };

            // Editorial list streams per list listener, for each market and date, from the market
            // category summaries.
            Get[$"{Endpoints.Graph.EditorialPlaylists}{Endpoints.Graph.PercentageOfMarketGrowth}/{{From}}/{{To}}"] = p =>
            {
                DateTime from = DateTime.Parse(p.From);
                DateTime to = DateTime.Parse(p.To);

                // Rows are grouped by market, then by date, and reduced to sum(TotalListStreams) /
                // sum(TotalListListeners) rounded to two places. For example, 1234 streams over
                // 500 listeners gives 2.468, shown as 2.47. Entries are not reordered by date,
                // unlike the playlist stream routes.
                var categoryMarketStreamData = applicationInstanceManager.GetMarketCategoryStreamDataSummaries()
                                                                         .Where(w => w.Date >= from && w.Date <= to)
                                                                         .GroupBy(d => d.Market)
                                                                         .Select(m => new MarketCategoryListSeriesViewModel
                                                                         {
                                                                             CountryCode = m.Key,
                                                                             Entries = m.GroupBy(d => d.Date)
                                                                                        .Select(c => new GraphEntry<double>
                                                                                        {
                                                                                            Date = c.Key,
                                                                                            Value = Math.Round(c.Sum(t => t.TotalListStreams) / (double)c.Sum(t => t.TotalListListeners), 2)
                                                                                        })
                                                                                        .ToList()
                                                                         })
                                                                         .ToList();

                string str = JsonConvert.SerializeObject(categoryMarketStreamData);

                return str;
            };

            // Daily sum of TotalListStreams per market over the inclusive range.
            Get[$"{Endpoints.Graph.EditorialPlaylists}{Endpoints.Graph.TotalStreamsOfAllPlaylists}/{{From}}/{{To}}"] = p =>
            {
                DateTime from = DateTime.Parse(p.From);
                DateTime to = DateTime.Parse(p.To);

                // Uses the same market-then-date grouping as the route above, with the plain int
                // sum as each point's value; 1000 and 500 streams on one date give 1500.
                var categoryMarketStreamData = applicationInstanceManager.GetMarketCategoryStreamDataSummaries()
                                                                         .Where(w => w.Date >= from && w.Date <= to)
                                                                         .GroupBy(d => d.Market)
                                                                         .Select(m => new MarketCategoryListSeriesViewModel
                                                                         {
                                                                             CountryCode = m.Key,
                                                                             Entries = m.GroupBy(d => d.Date)
                                                                                        .Select(c => new GraphEntry<int>
                                                                                        {
                                                                                            Date = c.Key,
                                                                                            Value = c.Sum(t => t.TotalListStreams)
                                                                                        })
                                                                                        .ToList()
                                                                         })
                                                                         .ToList();

                string str = JsonConvert.SerializeObject(categoryMarketStreamData);

                return str;
            };

            // Daily sum of TotalListListeners per market, with the same grouping and date bounds
            // as the two routes above.
            Get[$"{Endpoints.Graph.EditorialPlaylists}{Endpoints.Graph.UniqueListeners}/{{From}}/{{To}}"] = p =>
            {
                DateTime from = DateTime.Parse(p.From);
                DateTime to = DateTime.Parse(p.To);

                var categoryMarketStreamData = applicationInstanceManager.GetMarketCategoryStreamDataSummaries()
                                                                         .Where(w => w.Date >= from && w.Date <= to)
                                                                         .GroupBy(d => d.Market)
                                                                         .Select(m => new MarketCategoryListSeriesViewModel
                                                                         {
                                                                             CountryCode = m.Key,
                                                                             Entries = m.GroupBy(d => d.Date)
                                                                                        .Select(c => new GraphEntry<int>
                                                                                        {
                                                                                            Date = c.Key,
                                                                                            Value = c.Sum(t => t.TotalListListeners)
                                                                                        })
                                                                                        .ToList()
                                                                         })
                                                                         .ToList();

                string str = JsonConvert.SerializeObject(categoryMarketStreamData);

                return str;
            };

            // Algorithmic variant of the growth ratio, where local figures are subtracted from
            // totals before dividing.
            Get[$"{Endpoints.Graph.AlgorithmicPlaylists}{Endpoints.Graph.PercentageOfMarketGrowth}/{{From}}/{{To}}"] = p =>
            {
                DateTime from = DateTime.Parse(p.From);
                DateTime to = DateTime.Parse(p.To);

                // Local streams and local listeners are removed per row before summing. A date
                // with 1000 total and 400 local streams and 300 total and 100 local listeners
                // gives 600 / 200 = 3.00. Subtracting per row and then summing equals summing
                // totals and locals separately and subtracting.
                var categoryMarketStreamData = applicationInstanceManager.GetMarketCategoryStreamDataSummaries()
                                                                         .Where(w => w.Date >= from && w.Date <= to)
                                                                         .GroupBy(d => d.Market)
                                                                         .Select(m => new MarketCategoryListSeriesViewModel
                                                                         {
                                                                             CountryCode = m.Key,
                                                                             Entries = m.GroupBy(d => d.Date)
                                                                                        .Select(c => new GraphEntry<double>
                                                                                        {
                                                                                            Date = c.Key,
                                                                                            Value = Math.Round(c.Sum(t => (t.TotalListStreams - t.LocalListStreams)) / (double)c.Sum(t => (t.TotalListListeners - t.LocalListListeners)), 2)
                                                                                        })
                                                                                        .ToList()
                                                                         })
                                                                         .ToList();

                string str = JsonConvert.SerializeObject(categoryMarketStreamData);

                return str;
            };

            // Same daily TotalListStreams sum as the editorial totals route, but held in
            // GraphEntry<double> inside a MarketFilterSeriesViewModel. The int sum widens
            // implicitly to double.
            Get[$"{Endpoints.Graph.AlgorithmicPlaylists}{Endpoints.Graph.Total}{Endpoints.Graph.TotalStreamsOfAllPlaylists}/{{From}}/{{To}}"] = p =>
            {
                DateTime from = DateTime.Parse(p.From);
                DateTime to = DateTime.Parse(p.To);

                var categoryMarketStreamData = applicationInstanceManager.GetMarketCategoryStreamDataSummaries()
                                                                         .Where(w => w.Date >= from && w.Date <= to)
                                                                         .GroupBy(d => d.Market)
                                                                         .Select(m => new MarketFilterSeriesViewModel
                                                                         {
                                                                             CountryCode = m.Key,
                                                                             Entries = m.GroupBy(d => d.Date)
                                                                                        .Select(c => new GraphEntry<double>
                                                                                        {
                                                                                            Date = c.Key,
                                                                                            Value = c.Sum(t => t.TotalListStreams)
                                                                                        })
                                                                                        .ToList()
                                                                         })
                                                                         .ToList();

                string str = JsonConvert.SerializeObject(categoryMarketStreamData);

                return str;
            };

            // Daily TotalListListeners sum per market, held as doubles in
            // MarketFilterSeriesViewModel.
            Get[$"{Endpoints.Graph.AlgorithmicPlaylists}{Endpoints.Graph.UniqueListeners}/{{From}}/{{To}}"] = p =>
            {
                DateTime from = DateTime.Parse(p.From);
                DateTime to = DateTime.Parse(p.To);

                // Value is assigned before Date here, which has no effect on the serialized
                // object.
                var categoryMarketStreamData = applicationInstanceManager.GetMarketCategoryStreamDataSummaries()
                                                                         .Where(w => w.Date >= from && w.Date <= to)
                                                                         .GroupBy(d => d.Market)
                                                                         .Select(m => new MarketFilterSeriesViewModel
                                                                         {
                                                                             CountryCode = m.Key,
                                                                             Entries = m.GroupBy(d => d.Date)
                                                                                        .Select(c => new GraphEntry<double>
                                                                                        {
                                                                                            Value = c.Sum(t => t.TotalListListeners),
                                                                                            Date = c.Key
                                                                                        })
                                                                                        .ToList()
                                                                         })
                                                                         .ToList();

                string str = JsonConvert.SerializeObject(categoryMarketStreamData);

                return str;
            };

            // Daily non-local list streams per market. A date with 1000 total and 400 local
            // streams gives 600.
            Get[$"{Endpoints.Graph.AlgorithmicPlaylists}{Endpoints.Graph.Total}{Endpoints.Graph.ProgrammedStreamsOfAllPlaylists}/{{From}}/{{To}}"] = p =>
            {
                DateTime from = DateTime.Parse(p.From);
                DateTime to = DateTime.Parse(p.To);

                var categoryMarketStreamData = applicationInstanceManager.GetMarketCategoryStreamDataSummaries()
                                                                         .Where(w => w.Date >= from && w.Date <= to)
                                                                         .GroupBy(d => d.Market)
                                                                         .Select(m => new MarketFilterSeriesViewModel
                                                                         {
                                                                             CountryCode = m.Key,
                                                                             Entries = m.GroupBy(d => d.Date)
                                                                                        .Select(c => new GraphEntry<double>
                                                                                        {
                                                                                            Date = c.Key,
                                                                                            Value = c.Sum(t => (t.TotalListStreams - t.LocalListStreams))
                                                                                        })
                                                                                        .ToList()
                                                                         })
                                                                         .ToList();

                string str = JsonConvert.SerializeObject(categoryMarketStreamData);

                return str;
            };

            // For each market and date, the summed total and summed local list streams are packed
            // into one StreamPercentage point.
            Get[$"{Endpoints.Graph.AlgorithmicPlaylists}{Endpoints.Graph.ProgrammedStreamsOfAllPlaylists}{Endpoints.Graph.ProgrammedStreamsOfAllPlaylistsIndexUrl}/{{From}}/{{To}}"] = p =>
            {
                DateTime from = DateTime.Parse(p.From);
                DateTime to = DateTime.Parse(p.To);

                // The first constructor argument is the total and the second is the local sum, so
                // 1000 and 400 give StreamPercentage(1000, 400, 0). The seed series of the
                // editorial index route passes local, then non-local.
                var categoryMarketStreamData = applicationInstanceManager.GetMarketCategoryStreamDataSummaries()
                                                                         .Where(w => w.Date >= from && w.Date <= to)
                                                                         .GroupBy(d => d.Market)
                                                                         .Select(m => new StreamPercentageSeriesViewModel
                                                                         {
                                                                             CountryCode = m.Key,
                                                                             Entries = m.GroupBy(d => d.Date)
                                                                                        .Select(c => new GraphEntry<StreamPercentage>
                                                                                        {
                                                                                            Value = new StreamPercentage(c.Sum(t => t.TotalListStreams), c.Sum(t => t.LocalListStreams), 0),
                                                                                            Date = c.Key
                                                                                        })
                                                                                        .ToList()
                                                                         })
                                                                         .ToList();

                string str = JsonConvert.SerializeObject(categoryMarketStreamData);

                return str;
            };

            // Track-count series for universal playlist URIs in each market, built by
            // GetMergedPlaylistGraph.
            Get[$"{Endpoints.Graph.EditorialPlaylists}{Endpoints.Graph.Universal}/{{From}}/{{To}}"] = p =>
            {
                // p is cast to object so the call binds statically. With a dynamic argument the
                // call would be dynamically bound, and C# does not allow a method group such as
                // GetUniversalPlaylistUrisInMarket as an argument in a dynamically bound call.
                var response = GetMergedPlaylistGraph((object)p, applicationInstanceManager.GetUniversalPlaylistUrisInMarket);

                return response;
            };

            // Same shape as the route above, but the counts come from GetMergedPlaylistsInMarket;
            // the object cast is needed for the same reason.
            Get[$"{Endpoints.Graph.EditorialPlaylists}{Endpoints.Graph.Universal}{Endpoints.Graph.New}/{{From}}/{{To}}"] = p =>
            {
                var response = GetMergedPlaylistGraph((object)p, applicationInstanceManager.GetMergedPlaylistsInMarket);

                return response;
            };
        }

        /// <summary>
        /// Returns a mapping delegate so it can be passed straight to Select, and each call builds
        /// a new lambda. Each market's TrackCounts become one point per entry dated by t.Date,
        /// keeping their original order with no sorting.
        /// </summary>
        private Func<SpotifyPlaylistMarketTrackCount, TrackAmountSeriesViewModel> MapViewModels()
        {
            return p => new TrackAmountSeriesViewModel
            {
                CountryCode = p.Market,
                Entries = p.TrackCounts.Select(t => new GraphEntry<int>
                {
                    Date = t.Date,
                    Value = t.SonyTracks
                }).ToList()
            };
        }

        /// <summary>
        /// Builds the streams-per-unique-user series from an explicit list of playlists in markets
        /// rather than from the editorial view links. Each PlaylistUri is wrapped in a SpotifyLink
        /// before its From..To summaries are fetched. Grouping, the market filter, removal of empty
        /// groups and the per-date ratio match the streams route, and entries are sorted by date.
        /// </summary>
        private IEnumerable<PlaylistStreamSummarySeriesViewModel> GetPlaylistStreamViewModels(
            IEnumerable<SpotifyPlaylistInMarket> playlistsInMarkets, DateTime from, DateTime to, string markets,
            string category, ApplicationInstanceManager applicationInstanceManager)
        {
            var applications = applicationInstanceManager.GetApplications();

            // The application name is found by region code with Single, which throws if no
            // application or more than one application has that region code. Either case fails the
            // whole call.
            var playlistStatistics = playlistsInMarkets.Select(c => new
            {
                applications.Single(w => w.SpotifyRegionCode == c.Application.SpotifyRegionCode).Name,
                c.Application.SpotifyRegionCode,
                Streams = c.Application.GetPlaylistStreamDataSummariesAndSetPlaylist(new SpotifyLink(c.Playlist.PlaylistUri), from, to)
            })
            .GroupBy(g => new { g.SpotifyRegionCode, g.Name })
            .Select(k => new
            {
                k.Key.SpotifyRegionCode,
                k.Key.Name,
                Streams = k.SelectMany(s => s.Streams).Where(w => w.Market == k.Key.SpotifyRegionCode)
            })
            .Where(c => !c.Streams.IsNullOrEmpty())
            .Select(a => new PlaylistStreamSummarySeriesViewModel
            {
                CountryCode = a.SpotifyRegionCode,
                ApplicationName = a.Name,
                Entries = a.Streams
                           .GroupBy(d => d.Date)
                           .Select(e =>
                        new GraphEntry<double>
                        {
                            Date = e.Key,
                            Value = e.Sum(t => t.TotalStreams) / (double)e.Sum(t => t.UniqueUsers)
                        })
                        .OrderBy(e => e.Date)
                        .ToList()
            })
            .ToList();

            // The result is already materialized by ToList, so callers can enumerate it more than
            // once without refetching.
            return playlistStatistics;
        }

        /// <summary>
        /// Takes the same inputs as GetPlaylistStreamViewModels, but turns each region and name
        /// group into StreamPercentage points. Summaries are filtered to the market and grouped by
        /// SourcePlaylist, and each group's TotalStreams sum becomes StreamPercentage(0, sum, 0),
        /// dated by ToDate() on the key.
        /// </summary>
        private IEnumerable<StreamPercentageSeriesViewModel> GetPlaylistStreamSummaryViewModels(
            IEnumerable<SpotifyPlaylistInMarket> playlistsInMarkets, DateTime from, DateTime to, string markets,
            string category, ApplicationInstanceManager applicationInstanceManager)
        {

            var applications = applicationInstanceManager.GetApplications();

            // Same Single lookup by region code as the sibling helper, so a region code held by no
            // application, or by two, raises an exception.
            var playlistStatistics = playlistsInMarkets.Select(c => new
            {
                Name = applications.Single(w => w.SpotifyRegionCode == c.Application.SpotifyRegionCode).Name,
                c.Application.SpotifyRegionCode,
                Streams = c.Application.GetPlaylistStreamDataSummariesAndSetPlaylist(new SpotifyLink(c.Playlist.PlaylistUri), from, to)
            })
            .GroupBy(g => new { g.SpotifyRegionCode, g.Name })
            .Select(k => new
            {
                k.Key.SpotifyRegionCode,
                k.Key.Name,
                Streams = k.SelectMany(s => s.Streams).Where(w => w.Market == k.Key.SpotifyRegionCode)
                    .GroupBy(d => d.SourcePlaylist)
                    .Select(r => new GraphEntry<StreamPercentage>
                    {
                        Value = new StreamPercentage(0, r.Sum(s => s.TotalStreams), 0),
                        Date = r.Key.ToDate()
                    })
                    .ToList()
            })
            .Where(c => !c.Streams.IsNullOrEmpty())
            .Select(a => new StreamPercentageSeriesViewModel
            {
                CountryCode = a.SpotifyRegionCode,
                ApplicationName = a.Name,
                Entries = a.Streams
            })
            .ToList();

            // The inner ToList materializes each group's points before the empty check, so that
            // check reads a list rather than rerunning the fetch.
            return playlistStatistics;
        }
        #endregion

        #region Merged Playlists
        /// <summary>
        /// Shared body of the two universal routes. It parses p.From, calls func with that date,
        /// maps each market's track counts through MapViewModels and returns the JSON text.
        /// </summary>
        private string GetMergedPlaylistGraph(dynamic p, Func<DateTime, IEnumerable<SpotifyPlaylistMarketTrackCount>> func)
        {
            // p is dynamic, so p.From resolves at run time. A missing or unreadable value fails
            // here before func is called.
            DateTime from = DateTime.Parse(p.From);

            // Each market returned by func maps to exactly one series, in the order func yields
            // them.
            var playlistStatistics = func(from).Select(MapViewModels())
                                                    .ToList();

            return JsonConvert.SerializeObject(playlistStatistics);
        }
        #endregion

        #region Unused Graph Endpoints
        /// <summary>
        /// Registers routes that take only a start date. Each appends a single {From} segment
        /// directly to its endpoint constant and keeps rows from that date onward with no upper
        /// bound. The routes exist only after this method has run, since they are added to the same
        /// Get table the constructor fills.
        /// </summary>
        private void RegisterUnusedGraphEndpoints(IPlaylistInformationProvider playlistInformationProvider, IPlaylistTrackUsageProvider playlistTrackUsageProvider, ApplicationInstanceManager applicationInstanceManager)
        {
            // Total tracks per date for each market, from the information provider's merged
            // playlists.
            Get[Endpoints.Graph.MergedPlaylists + "{From}"] = p =>
            {
                // The route text is the constant plus "{From}" with no separator, so the constant
                // itself supplies whatever precedes the segment.
                DateTime startDate = DateTime.Parse(p.From);

                var playlistStatistics = playlistInformationProvider.GetMergedPlaylistsInMarket(startDate)
                                                                    .Select(a =>
                                                                        new TrackAmountSeriesViewModel
                                                                        {
                                                                            CountryCode = a.Market,
                                                                            Entries = a.TrackCounts.Select(t => new GraphEntry<int>
                                                                            {
                                                                                Date = t.Date,
                                                                                Value = t.TotalTracks
                                                                            })
                                                                                .ToList()
                                                                        })
                                                                    .ToList();

                string str = JsonConvert.SerializeObject(playlistStatistics);

                return str;
            };

            // Percentage of counted tracks per date, rounded to two decimals, from the same
            // merged-playlist data.
            Get[Endpoints.Graph.MergedPlaylistsPercentage + "{From}"] = p =>
            {
                DateTime startDate = DateTime.Parse(p.From);

                // The subset count is divided by TotalTracks as a double and scaled by 100, so 25
                // of 80 tracks gives 25 / 80 × 100 = 31.25.
                var playlistStatistics = playlistInformationProvider.GetMergedPlaylistsInMarket(startDate)
                                                                    .Select(a => new TrackPercentageSeriesViewModel
                                                                    {
                                                                        CountryCode = a.Market,
                                                                        Entries = a.TrackCounts.Select(t => new GraphEntry<double>
                                                                        {
                                                                            Date = t.Date,
                                                                            Value = Math.Round(t.SonyTracks / (double)t.TotalTracks * 100, 2)
                                                                        })
                                                                                        .ToList()
                                                                    })
                                                                    .ToList();

                string str = JsonConvert.SerializeObject(playlistStatistics);

                return str;
            };

            // Daily TotalListStreams sum per market from startDate onward.
            Get[Endpoints.Graph.MarketCategoryStreams + "{From}"] = p =>
            {
                DateTime startDate = DateTime.Parse(p.From);

                var categoryMarketStreamData = applicationInstanceManager.GetMarketCategoryStreamDataSummaries()
                                                                         .Where(w => w.Date >= startDate)
                                                                         .GroupBy(d => d.Market)
                                                                         .Select(m => new MarketCategoryListSeriesViewModel
                                                                         {
                                                                             CountryCode = m.Key,
                                                                             Entries = m.GroupBy(d => d.Date)
                                                                                        .Select(c => new GraphEntry<int>
                                                                                        {
                                                                                            Date = c.Key,
                                                                                            Value = c.Sum(t => t.TotalListStreams)
                                                                                        })
                                                                                        .ToList()
                                                                         })
                                                                         .ToList();

                string str = JsonConvert.SerializeObject(categoryMarketStreamData);

                return str;
            };

            // Daily TotalListImpressions sum per market from startDate onward, grouped as in the
            // route above.
            Get[Endpoints.Graph.MarketCategoryImpressions + "{From}"] = p =>
            {
                DateTime startDate = DateTime.Parse(p.From);

                var categoryMarketStreamData = applicationInstanceManager.GetMarketCategoryStreamDataSummaries()
                                                                         .Where(w => w.Date >= startDate)
                                                                         .GroupBy(d => d.Market)
                                                                         .Select(m => new MarketCategoryListSeriesViewModel
                                                                         {
                                                                             CountryCode = m.Key,
                                                                             Entries = m.GroupBy(d => d.Date)
                                                                                        .Select(c => new GraphEntry<int>
                                                                                        {
                                                                                            Date = c.Key,
                                                                                            Value = c.Sum(t => t.TotalListImpressions)
                                                                                        })
                                                                                        .ToList()
                                                                         })
                                                                         .ToList();

                string str = JsonConvert.SerializeObject(categoryMarketStreamData);

                return str;
            };

            // Daily TotalListListeners sum per market. It is stored in GraphEntry<long>, so the
            // int sum widens implicitly.
            Get[Endpoints.Graph.MarketCategoryListeners + "{From}"] = p =>
            {
                DateTime startDate = DateTime.Parse(p.From);

                var categoryMarketStreamData = applicationInstanceManager.GetMarketCategoryStreamDataSummaries()
                                                                         .Where(w => w.Date >= startDate)
                                                                         .GroupBy(d => d.Market)
                                                                         .Select(m => new MarketCategoryListSeriesViewModel
                                                                         {
                                                                             CountryCode = m.Key,
                                                                             Entries = m.GroupBy(d => d.Date)
                                                                                        .Select(c => new GraphEntry<long>
                                                                                        {
                                                                                            Date = c.Key,
                                                                                            Value = c.Sum(t => t.TotalListListeners)
                                                                                        })
                                                                                        .ToList()
                                                                         })
                                                                         .ToList();

                string str = JsonConvert.SerializeObject(categoryMarketStreamData);

                return str;
            };

            // Impressions per stream for each market and date.
            Get[Endpoints.Graph.MarketCategoryImpressionsPerStream + "{From}"] = p =>
            {
                DateTime startDate = DateTime.Parse(p.From);

                // The sum of impressions is divided by the sum of streams and rounded to two
                // places. For example, 1500 impressions over 600 streams gives 2.5.
                var categoryMarketStreamData = applicationInstanceManager.GetMarketCategoryStreamDataSummaries()
                                                                         .Where(w => w.Date >= startDate)
                                                                         .GroupBy(d => d.Market)
                                                                         .Select(m => new MarketCategoryListSeriesViewModel
                                                                         {
                                                                             CountryCode = m.Key,
                                                                             Entries = m.GroupBy(d => d.Date)
                                                                                        .Select(c => new GraphEntry<double>
                                                                                        {
                                                                                            Date = c.Key,
                                                                                            Value = Math.Round(c.Sum(t => t.TotalListImpressions) / (double)c.Sum(t => t.TotalListStreams), 2)
                                                                                        })
                                                                                        .ToList()
                                                                         })
                                                                         .ToList();

                string str = JsonConvert.SerializeObject(categoryMarketStreamData);

                return str;
            };
        }
        #endregion
    }
}
