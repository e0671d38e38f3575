/*
 * Serves read-only statistics over editorial playlists and buzz companies as JSON. The constructor
 * registers every route. The ranking and buzz routes come in pairs: one passes null as the
 * application, and one under /{countryCode}/ passes CurrentApplication. Top, growing and
 * decreasing lists share one pipeline: load playlists, load their attributes, filter and order by
 * followers, drop repeated links, then keep ten. The overview methods instead group playlists by
 * application or by country code and total, average and diff their follower counts. Every
 * application lookup goes through the ApplicationInstanceManager kept in a field.
 */
using MoreLinq;
using Nancy;
using Nancy.Extensions;
using Nancy.LightningCache.Extensions;
using Sony.Norraro.Applications;
using Sony.Norraro.Contracts.Entities;
using Sony.Norraro.Core.Buzz;
using Sony.Norraro.Core.EditorialPlaylists;
using Sony.Norraro.Tasks;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Sony.Norraro.AdminAPI.Modules.Stats
{
    public class StatsModule : BaseModule
    {
        /// <summary>
        /// Used by the three ranking methods; the stats and buzz managers are not stored but
        /// captured by the route lambdas.
        /// </summary>
        private readonly EditorialPlaylistManager _editorialPlaylistManager;
        private readonly ApplicationInstanceManager _applicationInstanceManager;

        public StatsModule(EditorialPlaylistManager editorialPlaylistManager,
                            EditorialPlaylistStatsManager editorialPlaylistStatsManager,
                            BuzzManager buzzManager,
                            ApplicationInstanceManager applicationInstanceManager,
                            ScheduledTaskManager scheduledTaskManager
                          ) : base(applicationInstanceManager, null)
        {
            _editorialPlaylistManager = editorialPlaylistManager;
            _applicationInstanceManager = applicationInstanceManager;

            // The third indexer argument marks the route as async, so the handler receives the
            // captured parameters plus a cancellation token and returns a task.
            Get["GetTopPlaylistStats", "/stats/topPlaylists", true] = async (parameters, cx) =>
            {
                // AsCacheable lets the response be cached with an expiry one hour from the time of
                // the request, so repeated calls within that hour can skip the playlist and
                // attribute loads.
                return (await GetTopPlaylistsAsync(null)).AsCacheable(DateTime.Now.AddHours(1));
            };

            Get["GetTopPlaylistsStatsMarket", "/{countryCode}/stats/topPlaylists", true] = async (parameters, cx) =>
            {
                return (await GetTopPlaylistsAsync(CurrentApplication)).AsCacheable(DateTime.Now.AddHours(1));
            };

            Get["GetTopGrowingPlaylistStats", "/stats/topGrowingPlaylists", true] = async (parameters, cx) =>
            {
                return (await GetGrowingPlaylistsAsync(Request, null)).AsCacheable(DateTime.Now.AddHours(1));
            };

            Get["GetTopGrowingPlaylistStatsMarket", "/{countryCode}/stats/topGrowingPlaylists", true] = async (parameters, cx) =>
            {
                return (await GetGrowingPlaylistsAsync(Request, CurrentApplication)).AsCacheable(DateTime.Now.AddHours(1));
            };

            Get["GetTopDecreasingPlaylists", "/stats/topDecreasingPlaylists", true] = async (parameters, cx) =>
            {
                return (await GetDecreasingPlaylistsAsync(Request, null)).AsCacheable(DateTime.Now.AddHours(1));
            };

            Get["GetTopDecreasingPlaylistsMarket", "/{countryCode}/stats/topDecreasingPlaylists", true] = async (parameters, cx) =>
            {
                return (await GetDecreasingPlaylistsAsync(Request, CurrentApplication)).AsCacheable(DateTime.Now.AddHours(1));
            };

            // Unlike the playlist routes, the buzz routes are synchronous and their responses are
            // not marked cacheable.
            Get["GetTopBuzzAccounts", "/stats/topBuzzAccounts"] = parameters =>
            {
                return GetTopBuzzCompanies(buzzManager, null);
            };

            Get["GetTopBuzzAccountsMarket", "/{countryCode}/stats/topBuzzAccounts"] = parameters =>
            {
                return GetTopBuzzCompanies(buzzManager, CurrentApplication);
            };

            // The three overview routes have no market variant; each aggregates across all
            // applications.
            Get["GetTopPlaylistCountryStats", "/stats/country", true] = async (parameters, cx) =>
            {
                return (await GetPlaylistCountryOverviewAsync(editorialPlaylistManager, editorialPlaylistStatsManager)).AsCacheable(DateTime.Now.AddHours(1));
            };

            Get["GetMarketOverviewStats", "/stats/market", true] = async (parameters, cx) =>
            {
                return (await GetPlaylistMarketOverviewAsync(editorialPlaylistManager, editorialPlaylistStatsManager)).AsCacheable(DateTime.Now.AddHours(1));
            };

            Get["GetMarketCountryOverviewStats", "/stats/marketCountry", true] = async (parameters, cx) =>
            {
                return (await GetPlaylistMarketCountryOverviewAsync(editorialPlaylistManager, editorialPlaylistStatsManager)).AsCacheable(DateTime.Now.AddHours(1));
            };
        }

        private async Task<Response> GetPlaylistMarketCountryOverviewAsync(EditorialPlaylistManager editorialPlaylistManager,
                                                                           EditorialPlaylistStatsManager editorialPlaylistStatsManager)
        {
            List<Contracts.Entities.EditorialPlaylist> playlists = await editorialPlaylistManager.GetLightweightEditorialPlaylistsAsync();

            List<EditorialPlaylistWithStats> stats = await editorialPlaylistStatsManager.GetPlaylistStatsAsync(playlists);

            // Keyed by application ID so each group key below can be turned back into its
            // application.
            Dictionary<int, Application> applications = _applicationInstanceManager.GetApplications().ToDictionary(a => a.ID, a => a);

            // Each group keeps only playlists whose CountryCode equals the application's region
            // code ignoring case, so a playlist filed under an application but tagged with another
            // country is left out. The Where is deferred and is re-run by every Count, Sum and
            // Average below.
            var groupedStats = stats.GroupBy(p => p.Playlist.ApplicationID).Select(a => new
            {
                Application = applications[a.Key],
                PlaylistWithCountryCode = a.Where(p => p.Playlist.CountryCode != null && p.Playlist.CountryCode.Equals(applications[a.Key].SpotifyRegionCode, StringComparison.InvariantCultureIgnoreCase))
            });

            // Example: three matching playlists with latest 100, 200, 300 and second-latest 90,
            // 210, 280 give Count 3, TotalFollowers 600, AverageFollowers 200 and FollowersChange
            // 600 − 580 = 20. If no playlist matches, Average would throw on the empty sequence,
            // so the Any check yields 0 instead.
            var viewModels = groupedStats.Select(a => new
            {
                Country = a.Application.Name,
                Code = a.Application.SpotifyRegionCode,
                Count = a.PlaylistWithCountryCode.Count(),
                TotalFollowers = a.PlaylistWithCountryCode.Sum(withStats => withStats.LatestSubscribers),
                AverageFollowers = (a.PlaylistWithCountryCode.Any() ? a.PlaylistWithCountryCode.Average(withStats => withStats.LatestSubscribers) : 0),
                FollowersChange = a.PlaylistWithCountryCode.Sum(withStats => withStats.LatestSubscribers) - a.PlaylistWithCountryCode.Sum(withStats => withStats.SecondLatestSubscribers)
            });

            return Response.AsJson(viewModels, HttpStatusCode.OK);
        }

        private async Task<Response> GetPlaylistMarketOverviewAsync(EditorialPlaylistManager editorialPlaylistManager,
                                                                    EditorialPlaylistStatsManager editorialPlaylistStatsManager)
        {
            // Uses the full playlist load, where the market-country overview uses the lightweight
            // one.
            var playlists = await editorialPlaylistManager.GetEditorialPlaylistsAsync();

            List<EditorialPlaylistWithStats> stats = await editorialPlaylistStatsManager.GetPlaylistStatsAsync(playlists);

            Dictionary<int, Application> applications = _applicationInstanceManager.GetApplications().ToDictionary(a => a.ID, a => a);

            // Unlike the market-country overview, every playlist in an application's group counts,
            // whatever its CountryCode.
            var groupedStats = stats.GroupBy(p => p.Playlist.ApplicationID);

            // An application ID missing from the dictionary yields an empty market name and code
            // rather than a lookup failure. A group from GroupBy is never empty, so the Any guard
            // always passes here.
            var viewModels = groupedStats.Select(p => new
            {
                Market = (applications.ContainsKey(p.Key) ? applications[p.Key].Name : string.Empty),
                Code = (applications.ContainsKey(p.Key) ? applications[p.Key].SpotifyRegionCode : string.Empty),
                Count = p.Count(),
                TotalFollowers = p.Sum(withStats => withStats.LatestSubscribers),
                AverageFollowers = (p.Any() ? p.Average(withStats => withStats.LatestSubscribers) : 0d),
                FollowersChange = p.Sum(withStats => withStats.LatestSubscribers) - p.Sum(withStats => withStats.SecondLatestSubscribers)
            });

            return Response.AsJson(viewModels, HttpStatusCode.OK);
        }

        private async Task<Response> GetPlaylistCountryOverviewAsync(EditorialPlaylistManager editorialPlaylistManager,
                                                                     EditorialPlaylistStatsManager editorialPlaylistStatsManager)
        {
            var playlists = await editorialPlaylistManager.GetEditorialPlaylistsAsync();

            // Region codes are the keys, so applications without one are dropped, since
            // ToDictionary rejects a null key. Applications sharing a code are grouped and the
            // first one is kept, so duplicates do not make ToDictionary throw.
            Dictionary<string, Application> applications = _applicationInstanceManager.GetApplications().Where(a => a.SpotifyRegionCode != null).GroupBy(a => a.SpotifyRegionCode).ToDictionary(a => a.Key, b => b.First());

            var groupedPlaylists = await editorialPlaylistManager.GetPlaylistAttributesAsync(playlists);

            // DistinctBy on the link URI keeps the first entry per playlist, so a playlist
            // returned for several applications is counted once. The survivors are then grouped by
            // their own CountryCode, which may be null.
            var groupedStats = groupedPlaylists.DistinctBy(s => s.EditorialPlaylist.SpotifyLinkUri).GroupBy(p => p.EditorialPlaylist.CountryCode);

            // A null or unknown country code produces an empty Country name; Code still carries
            // the raw key, null included.
            var viewModels = groupedStats.Select(p => new
            {
                Country = (p.Key != null && applications.ContainsKey(p.Key) ? applications[p.Key].Name : string.Empty),
                Code = p.Key,
                Count = p.Count(),
                TotalFollowers = p.Sum(withStats => withStats.Attributes.Followers),
                AverageFollowers = (p.Any() ? p.Average(withStats => withStats.Attributes.Followers) : 0d),
                FollowersChange = p.Sum(withStats => withStats.Attributes.Followers) - p.Sum(withStats => withStats.Attributes.LastFollowers)
            });

            return Response.AsJson(viewModels, HttpStatusCode.OK);
        }

        private Response GetTopBuzzCompanies(BuzzManager buzzManager, Application application)
        {
            var topBuzzCompanies = buzzManager.GetTopBuzzCompanies();
            var markets = _applicationInstanceManager.GetApplications().ToDictionary(a => a.ID);

            // A null application returns companies from every market; otherwise only those whose
            // ApplicationID matches. Tweets is the count value paired with each company in the
            // manager's result.
            var viewModels = topBuzzCompanies.Where(a => application == null || a.Key.ApplicationID == application.ID).Select(b => new
            {
                Company = b.Key.Name,
                Market = markets[b.Key.ApplicationID].Name,
                Tweets = b.Value
            });

            return Response.AsJson(viewModels, HttpStatusCode.OK);
        }

        private async Task<Response> GetDecreasingPlaylistsAsync(Request request, Application application)
        {
            var playlists = await _editorialPlaylistManager.GetEditorialPlaylistsAsync(application, false, true);

            var groupedPlaylists = await _editorialPlaylistManager.GetPlaylistAttributesAsync(playlists);

            // Comparing a nullable with > 0 is false for null, so playlists missing either count
            // are dropped, which also makes the .Value calls below non-null. Ascending order on
            // Followers − LastFollowers puts the largest drops first: 900 now versus 1000 before
            // sorts as −100, ahead of −20. DistinctBy runs after ordering, so each link keeps its
            // steepest drop, and Take then returns up to ten distinct playlists.
            var topPlaylists = groupedPlaylists.Where(p => p.Attributes.LastFollowers > 0 && p.Attributes.Followers > 0)
                                            .OrderBy(p => p.Attributes.Followers - p.Attributes.LastFollowers).DistinctBy(p => p.EditorialPlaylist.SpotifyLink).Take(10);

            // Change is reported as a positive size: the −100 example above is returned as 100.
            // Followers and CurrentFollowers carry the same value.
            var viewModels = topPlaylists.Select(p => new
            {
                p.EditorialPlaylist.Name,
                p.Attributes.Followers,
                CurrentFollowers = p.Attributes.Followers,
                PreviousFollowers = p.Attributes.LastFollowers,
                FollowerChange7 = p.Attributes.FollowerChange7,
                FollowerChange15 = p.Attributes.FollowerChange15,
                FollowerChange30 = p.Attributes.FollowerChange30,
                SpotifyUri = p.EditorialPlaylist.SpotifyLink.Uri,
                Country = p.EditorialPlaylist.CountryCode,
                Change = Math.Abs(p.Attributes.Followers.Value - p.Attributes.LastFollowers.Value)
            });


            return Response.AsJson(viewModels, HttpStatusCode.OK);
        }

        private async Task<Response> GetGrowingPlaylistsAsync(Request request, Application application)
        {
            var playlists = await _editorialPlaylistManager.GetEditorialPlaylistsAsync(application, false, true);

            var groupedPlaylists = await _editorialPlaylistManager.GetPlaylistAttributesAsync(playlists);

            // Same filter as the decreasing list, but descending, so the biggest gains come first.
            // Example: 1200 versus 1000 (+200) ranks above 1050 versus 1000 (+50).
            var topPlaylists = groupedPlaylists.Where(p => p.Attributes.LastFollowers > 0 && p.Attributes.Followers > 0)
                                            .OrderByDescending(p => p.Attributes.Followers - p.Attributes.LastFollowers)
                                            .DistinctBy(p => p.EditorialPlaylist.SpotifyLink)
                                            .Take(10);

            // Here Change keeps its sign and stays nullable, unlike the absolute value used for
            // decreasing playlists.
            var viewModels = topPlaylists.Select(p => new
            {
                p.EditorialPlaylist.Name,
                Followers = p.Attributes.Followers,
                CurrentFollowers = p.Attributes.Followers,
                PreviousFollowers = p.Attributes.LastFollowers,
                FollowerChange7 = p.Attributes.FollowerChange7,
                FollowerChange15 = p.Attributes.FollowerChange15,
                FollowerChange30 = p.Attributes.FollowerChange30,
                SpotifyUri = p.EditorialPlaylist.SpotifyLink.Uri,
                Country = p.EditorialPlaylist.CountryCode,
                Change = p.Attributes.Followers - p.Attributes.LastFollowers
            });


            return Response.AsJson(viewModels, HttpStatusCode.OK);
        }

        private async Task<Response> GetTopPlaylistsAsync(Application application)
        {
            var playlists = await _editorialPlaylistManager.GetEditorialPlaylistsAsync(application, false, true);

            var groupedPlaylists = await _editorialPlaylistManager.GetPlaylistAttributesAsync(playlists);

            // Ranks by current followers alone with no null filter; in a descending order, nulls
            // sort after every value. DistinctBy then Take yields up to ten different links, each
            // at its highest count.
            var topPlaylists = groupedPlaylists.OrderByDescending(p => p.Attributes.Followers)
                                                .DistinctBy(p => p.EditorialPlaylist.SpotifyLink)
                                                .Take(10);

            // No Change field is sent here; clients get the previous count and the 7-, 15- and
            // 30-day changes to compare themselves.
            var viewModels = topPlaylists.Select(p => new
            {
                p.EditorialPlaylist.Name,
                Followers = p.Attributes.Followers,
                CurrentFollowers = p.Attributes.Followers,
                PreviousFollowers = p.Attributes.LastFollowers,
                FollowerChange7 = p.Attributes.FollowerChange7,
                FollowerChange15 = p.Attributes.FollowerChange15,
                FollowerChange30 = p.Attributes.FollowerChange30,
                SpotifyUri = p.EditorialPlaylist.SpotifyLink.Uri,
                Country = p.EditorialPlaylist.CountryCode
            });

            return Response.AsJson(viewModels, HttpStatusCode.OK);
        }
    }
}
