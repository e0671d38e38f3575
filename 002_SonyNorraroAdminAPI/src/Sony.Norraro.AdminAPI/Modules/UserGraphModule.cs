/*
 * Serves a user's follower history as graph data. It reads the user URI and a date window from the
 * query string, extracts a username from that URI and loads follower records from
 * SpotifyUserFollowersManager. From the records it builds a total series and a daily change
 * series, following the same steps as ArtistGraphModule. It returns 400 when the URI is blank or
 * yields no username.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Nancy;
using Sony.Norraro.AdminAPI.ViewModels.Graph;
using Sony.Norraro.Contracts.Abstractions;
using Sony.Norraro.Core.SpotifyUserFollowers;

namespace Sony.Norraro.AdminAPI.Modules
{
    using Utility;
    using Norraro.Buzz;
    using Contracts.Entities;
    using Sony.Norraro.Utility;

    public class UserGraphModule : BaseModule
    {
        private readonly BuzzAccountManager _buzzAccountManager;
        private readonly SpotifyUserFollowersManager _spotifyUserFollowersManager;

        public UserGraphModule(
            IApplicationInstanceManager applicationInstanceManager,
            BuzzAccountManager buzzAccountManager,
            SpotifyUserFollowersManager spotifyUserFollowersManager)
            : base(applicationInstanceManager, null)
        {
            _buzzAccountManager = buzzAccountManager;
            _spotifyUserFollowersManager = spotifyUserFollowersManager;

            Get["UserFollowersGraph", "/userGraph/followers", true] = async (parameters, cx) =>
            {
                // Read as a raw string, with no required-parameter helper, so it is validated by
                // hand below.
                string userUri = Request.Query.userUri;
                // Dates default to the last 30 days ending today, matching the artist graph route.
                DateTime startDate = ((string)Request.Query.startDate).ToDateTimeOrFallback(DateTime.Today.AddDays(-30));
                DateTime endDate = ((string)Request.Query.endDate).ToDateTimeOrFallback(DateTime.Today);

                // A blank URI is rejected before any URI parsing or data lookup.
                if (string.IsNullOrWhiteSpace(userUri))
                    return HttpStatusCode.BadRequest;

                // The second SpotifyLink argument is false. A URI from which no username can be
                // extracted is rejected by the next check.
                var username = (new SpotifyLink(userUri, false)).ExtractSpotifyUserName();

                if(string.IsNullOrWhiteSpace(username))
                    return HttpStatusCode.BadRequest;

                // The lookup uses the extracted username and starts one day before startDate, and
                // Skip(1) then drops the first returned record.
                var artistFollowers = await spotifyUserFollowersManager.GetFollowerDataAsync(username, startDate.AddDays(-1), endDate);

                // Records are projected to graph points and sorted by date before the daily change
                // is computed.
                var total = artistFollowers.Skip(1).Select(s => new GraphEntry<int>
                {
                    Date = s.Date,
                    Value = s.Followers
                })
                .OrderBy(e => e.Date)
                .ToList();

                var change = total.BuildDailyChange().ToList();

                // The order of the series is total first, then daily change, the same as in the
                // artist route.
                var series = new List<FollowerSeriesViewModel>();
                series.Add(new FollowerSeriesViewModel { FollowerType = FollowerStatType.Total.ToString(), Entries = total });
                series.Add(new FollowerSeriesViewModel { FollowerType = FollowerStatType.DailyChange.ToString(), Entries = change });


                // The filter stores the userUri as the client sent it, not the extracted username.
                FollowersGraphViewModel viewModel = new FollowersGraphViewModel
                {
                    Series = series,
                    Filter = new FollowersFilter
                    {
                        StartDate = startDate,
                        EndDate = endDate,
                        UserUri = userUri
                    }
                };

                return Response.AsJson(viewModel);
            };
        }
    }
}
