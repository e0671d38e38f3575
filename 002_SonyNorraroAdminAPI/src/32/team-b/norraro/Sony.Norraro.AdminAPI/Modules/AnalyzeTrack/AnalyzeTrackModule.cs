/*
 * Serves track-popularity analytics over HTTP. One route returns the stored popularity history of
 * a single track. Two routes return top-100 lists, either for a given day or by most change,
 * enriched with track name and first artist from the Spotify Web API. Both list routes share
 * BuildViewModelsAsync, which fetches track details in one batch and joins them to the log entries
 * by URI. Their responses are marked cacheable for an hour from when each request is handled.
 */
using Nancy;
using Nancy.LightningCache.Extensions;
using Sony.Norraro.AdminAPI.Modules;
using Sony.Norraro.Contracts.Abstractions;
using Sony.Norraro.Contracts.Entities;
using Sony.Norraro.Core.TrackPopularity;
using Sony.Norraro.SpotifyWebAPI;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace Sony.Norraro.AdminAPI.Modules.AnalyzeTrack
{
    public class AnalyzeTrackModule : BaseModule
    {
        public AnalyzeTrackModule(
            IApplicationInstanceManager applicationInstanceManager,
            SpotifyTrackPopularityManager spotifyTrackPopularityManager,
            SpotifyWebApi spotifyWebApi)
            : base(applicationInstanceManager, null)
        {
            Get["AnalyzeTrackPopularity", @"/analyze/spotifyTrackPopularity", true] = async (parameters, cancellationToken) =>
            {
            string trackUri = Request.Query.trackUri;
            if (string.IsNullOrWhiteSpace(trackUri))
                return HttpStatusCode.BadRequest;
            
            var popularityLog = await spotifyTrackPopularityManager.GetPopularityLogAsync(new SpotifyLink(trackUri, false));
            return Response.AsJson(popularityLog);
        };

        // AsCacheable receives an absolute expiry of now plus one hour, computed after the list
        // has been built.
        Get["SpotifyTrackPopularityTopList", @"/analyze/spotifyTrackPopularity/TopList", true] = async (parameters, cancellationToken) => (await GetSpotifyTrackPopularityTopList(spotifyTrackPopularityManager, spotifyWebApi))
            .AsCacheable(DateTime.Now.AddHours(1));

        Get["SpotifyTrackPopularityIncreaseToplist", @"/analyze/spotifyTrackPopularity/TopListChanging", true] = async (parameters, cancellationToken) => (await GetSpotifyTrackPopularityTopListChanging(spotifyTrackPopularityManager, spotifyWebApi))
            .AsCacheable(DateTime.Now.AddHours(1));
    }

    private async Task<Response> GetSpotifyTrackPopularityTopListChanging(SpotifyTrackPopularityManager spotifyTrackPopularityManager, SpotifyWebApi spotifyWebApi)
    {
        var increasingTopList = await spotifyTrackPopularityManager.GetTopListMostChangingAsync(100);
        var viewModels = await BuildViewModelsAsync(spotifyWebApi, increasingTopList);

        return Response.AsJson(viewModels);
    }

    private async Task<Response> GetSpotifyTrackPopularityTopList(SpotifyTrackPopularityManager spotifyTrackPopularityManager, SpotifyWebApi spotifyWebApi)
    {
        var date = DateTime.Today;
        string dateQuery = Request.Query.date;
        // An unparseable date is ignored rather than rejected, so ?date=foo yields today's list,
        // and parsing follows the server's current culture.
        if (!string.IsNullOrWhiteSpace(dateQuery)
            && DateTime.TryParse(dateQuery, out DateTime tempDate))
        {
            date = tempDate;
        }

        var popularityLog = await spotifyTrackPopularityManager.GetTopListAsync(date, 100);
        var viewModels = await BuildViewModelsAsync(spotifyWebApi, popularityLog);

        return Response.AsJson(viewModels);
    }

    private static async Task<System.Collections.Generic.List<SpotifyTrackPopularityViewModel>> BuildViewModelsAsync(SpotifyWebApi spotifyWebApi, System.Collections.Generic.List<SpotifyTrackPopularityLogValue> popularityLog)
    {
        // Distinct keeps the batch request small when a track appears in the log more than once:
        // for example, 100 entries covering 98 tracks request 98 IDs.
        var spotifyTracks = await spotifyWebApi.GetAllTracksAsync(popularityLog.Select(p => p.TrackLink.ExtractTrackID()).Distinct().ToList(), null);

        // This is an inner join on URI. Log entries with no returned track of the same uri are
        // dropped, duplicate entries each yield a row, and output follows the log's order. First()
        // throws if a track has no artists.
        var viewModels = popularityLog.Join(spotifyTracks,
                            popVal => popVal.TrackLink.Uri,
                            track => track.uri,
                            (popVal, track) => new SpotifyTrackPopularityViewModel()
                            {
                                Artist = track.artists.First().name,
                                Name = track.name,
                                Popularity = popVal.Popularity
                            }).ToList();

        return viewModels;
    }

    /// <summary>
    /// Flattened row for the list routes, pairing a logged popularity with the track's name and
    /// first artist.
    /// </summary>
    public class SpotifyTrackPopularityViewModel
    {
        public int Popularity { get; set; }

        public string Artist { get; set; }

        public string Name { get; set; }
    }
}
}
