/*
 * Serves an artist's follower history as graph data. It reads the artist id and a date window from
 * the query string and loads the follower log from BuzzArtistManager. From that log it builds two
 * series, the running total and the day-to-day change, and returns them as JSON together with the
 * resolved filter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Nancy;
using Sony.Norraro.AdminAPI.Utility;
using Sony.Norraro.AdminAPI.ViewModels.Graph;
using Sony.Norraro.Contracts.Abstractions;
using Sony.Norraro.Core.Buzz;

namespace Sony.Norraro.AdminAPI.Modules
{
    using Sony.Norraro.AdminAPI.Utility;
    using Sony.Norraro.Utility;

    public class ArtistGraphModule : BaseModule
    {
        public ArtistGraphModule(
            IApplicationInstanceManager applicationInstanceManager,
            BuzzArtistManager buzzArtistManager
            ) : base(applicationInstanceManager, null)
        {
            // The third indexer argument marks the route as async, so the handler can await the
            // manager call.
            Get["ArtistFollowersGraph", "/artistGraph/followers", true] = async (parameters, cx) =>
            {
                string artistId = Request.GetRequiredArtistId();
                // A missing or unparsable startDate falls back to 30 days before today, and
                // endDate falls back to today.
                DateTime startDate = ((string)Request.Query.startDate).ToDateTimeOrFallback(DateTime.Today.AddDays(-30));
                DateTime endDate = ((string)Request.Query.endDate).ToDateTimeOrFallback(DateTime.Today);

                // The query starts one day before startDate, and Skip(1) then drops the first
                // returned entry before sorting. With the defaults, the query covers 31 days back
                // to today.
                var artistFollowers = await buzzArtistManager.GetSpotifyArtistFollowerLogAsync(artistId, startDate.AddDays(-1), endDate);

                // Entries are sorted by date after projection, so BuildDailyChange receives them
                // in time order.
                var total = artistFollowers.Skip(1).Select(s => new GraphEntry<int>
                {
                    Date = s.Timestamp,
                    Value = s.Followers
                })
                    .OrderBy(e => e.Date)
                    .ToList();

                // The change series is derived from the sorted totals, not from a second query.
                var change = total.BuildDailyChange().ToList();

                var series = new List<FollowerSeriesViewModel>
                {
                    new FollowerSeriesViewModel {FollowerType = FollowerStatType.Total.ToString(), Entries = total},
                    new FollowerSeriesViewModel
                    {
                        FollowerType = FollowerStatType.DailyChange.ToString(),
                        Entries = change
                    }
                };


                // The filter echoes the resolved dates, so a client can see which defaults were
                // applied.
                FollowersGraphViewModel viewModel = new FollowersGraphViewModel
                {
                    Series = series,
                    Filter = new FollowersFilter
                    {
                        StartDate = startDate,
                        EndDate = endDate,
                        ArtistId = artistId
                    }
                };

                return Response.AsJson(viewModel);
            };
        }
    }
}
