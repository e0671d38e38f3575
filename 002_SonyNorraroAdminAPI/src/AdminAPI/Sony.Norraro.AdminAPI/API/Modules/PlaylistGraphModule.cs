/*
 * Serves three JSON graph views of a playlist's streams over a date window. Each handler reads the
 * required playlist id from the request and resolves its legacy URI. It reads optional startDate
 * and endDate query values, which default to the last 30 days ending today, and fetches stream
 * rows from the analytics manager. It then groups the rows by market into one series per market,
 * named after a matching application. The handlers share only the injected managers. They differ
 * in which analytics overload they call, what each data point carries, and whether the filter
 * echoes the playlist id.
 */
using MoreLinq;
using Sony.Norraro.AdminAPI.ViewModels.Graph;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using Nancy;
using Nancy.ModelBinding;

using Sony.Norraro.AdminAPI.Utility;

using Sony.Norraro.Contracts.Definitions;
using Sony.Norraro.SpotifyAnalytics.Managers;
using Sony.Norraro.SpotifyImages.Managers;
using Sony.Norraro.Applications.Managers;
using Sony.Norraro.Playlists.Managers;
using Sony.Norraro.Contracts.Entities;


namespace Sony.Norraro.AdminAPI.Modules
{
	public partial class PlaylistGraphModule : BaseModule
	{
		#region Public Methods

		/// <summary>
		/// Return a view of streams over time for a given playlist
		/// </summary>
		public async Task<dynamic> DefaultPlaylistGraphViewPlaylistId(dynamic parameters, CancellationToken cx)
		{
            var playlistId = Request.GetRequiredPlaylistId();
            // The legacy URI is resolved first because the analytics call below takes both the id
            // and the URI, and the filter echoes it back.
            var playlistUri = await spotifyPlaylistManager.GetLegacyUriAsync(playlistId);

            DateTime? startDate = GetDate(Request.Query.startDate);
            // When GetDate gives null, the window starts 30 days before today at local midnight.
            var beginningDate = startDate ?? DateTime.Today.AddDays(-30);

            DateTime? endDate = GetDate(Request.Query.endDate);
            // A missing endDate falls back to today at local midnight, so an empty query covers
            // thirty days back through today.
            var finalDate = endDate ?? DateTime.Today;

			var data = await _spotifyAnalyticsManager.GetPlaylistStreamDataAsync(playlistId, playlistUri, beginningDate, finalDate);

            // DistinctBy keeps the first application for each region code, so ToDictionary never
            // meets a duplicate key. The map turns a market code into a display name.
            var apps = applicationInstanceManager.GetApplications().DistinctBy(a => a.SpotifyRegionCode).ToDictionary(a => a.SpotifyRegionCode, b => b.Name);

			// GroupBy keeps markets in order of first appearance and keeps each market's rows in
			// fetched order. apps[p.Key] throws KeyNotFoundException when a market has no
			// application with that region code.
			var model = new StreamsGraphViewModel
			{
				Series = data
					.GroupBy(p => p.Market)
					.Select(p => new StreamsSeriesViewModel
					{
						Id = p.Key,
						Name = apps[p.Key],
						Data = p.Select(s => new StreamsDetailsViewModel
							{
								Date = s.CreatedAt,
								Value = s.Amount
							}).ToList()
					}).ToList(),
				Filter = new StreamsFilter
				{
					StartDate = beginningDate,
					EndDate = finalDate,
					PlaylistId = playlistId,
					PlaylistUri = playlistUri,
				}
			};

			// The filter lets the client see which window was used, including the defaulted dates.
			return Response
				.AsJson(model);
		}

		/// <summary>
		/// Return a view of streams over time for a given legacy playlist id
		/// </summary>
		public async Task<dynamic> DefaultPlaylistGraphViewPlaylistUri(dynamic parameters, CancellationToken cx)
        {
            var playlistId = Request.GetRequiredPlaylistId();
            var playlistUri = await spotifyPlaylistManager.GetLegacyUriAsync(playlistId);

            DateTime? startDate = GetDate(Request.Query.startDate);
            var beginningDate = startDate ?? DateTime.Today.AddDays(-30);

            DateTime? endDate = GetDate(Request.Query.endDate);
            var finalDate = endDate ?? DateTime.Today;

			// Unlike the other two handlers, this one names the RadioWebApi analytics account
			// explicitly in the stream data request.
			var data = await _spotifyAnalyticsManager.GetPlaylistStreamDataAsync(playlistId, playlistUri, SpotifyAnalyticsAccount.RadioWebApi, beginningDate, finalDate);

            var apps = applicationInstanceManager.GetApplications().DistinctBy(a => a.SpotifyRegionCode).ToDictionary(a => a.SpotifyRegionCode, b => b.Name);

			// This filter carries the URI and dates but leaves PlaylistId unset.
			var model = new StreamsGraphViewModel
			{
				Series = data
					.GroupBy(p => p.Market)
					.Select(p => new StreamsSeriesViewModel
					{
						Id = p.Key,
						Name = apps[p.Key],
						Data = p.Select(s => new StreamsDetailsViewModel
							{
								Date = s.CreatedAt,
								Value = s.Amount
							}).ToList()
					}).ToList(),
				Filter = new StreamsFilter
				{
					StartDate = beginningDate,
					EndDate = finalDate,
					PlaylistUri = playlistUri,
				}
			};

			return Response
				.AsJson(model);
		}

		/// <summary>
		/// Return a view of streams per user over time for a given  playlist id
		/// </summary>
		public async Task<dynamic> DefaultPlaylistGraphViewStreamsPerUser(dynamic parameters, CancellationToken cx)
		{

            var playlistId = Request.GetRequiredPlaylistId();
            var playlistUri = await spotifyPlaylistManager.GetLegacyUriAsync(playlistId);

            DateTime? startDate = GetDate(Request.Query.startDate);
            var beginningDate = startDate ?? DateTime.Today.AddDays(-30);

            DateTime? endDate = GetDate(Request.Query.endDate);
            var finalDate = endDate ?? DateTime.Today;

			var data = await _spotifyAnalyticsManager.GetPlaylistStreamDataAsync(playlistId, playlistUri, beginningDate, finalDate);

            var apps = applicationInstanceManager.GetApplications().DistinctBy(a => a.SpotifyRegionCode).ToDictionary(a => a.SpotifyRegionCode, b => b.Name);

			// Each point adds the user count and the breakdown by manual, repeat, shuffle, skipped
			// and duplicate streams. StreamsPerUser divides as doubles, so 120 streams over 40
			// users gives 3.0. A zero user count yields Infinity, or NaN when streams are also
			// zero, rather than an exception.
			var model = new StreamsPerUserGraphViewModel
			{
				Series = data
					.GroupBy(p => p.Market)
					.Select(p => new StreamsPerUserSeriesViewModel
					{
						Id = p.Key,
						Name = apps[p.Key],
						Data = p.Select(s => new StreamsPerUserDetailsViewModel
							{
								Date = s.CreatedAt,
								Streams = s.Amount,
								Users = s.UserIdCount,
								Manual = s.ManualStreams,
								Repeat = s.RepeatStreams,
								Shuffle = s.ShuffleStreams,
								Skipped = s.SkippedStreams,
								Duplicate = s.DuplicateStreams,
								StreamsPerUser = (double)s.Amount / (double)s.UserIdCount
							}).ToList()
					}).ToList(),
				Filter = new StreamsFilter
				{
					StartDate = beginningDate,
					EndDate = finalDate,
					PlaylistId = playlistId,
					PlaylistUri = playlistUri,
				}
			};

			// The response has the same series and filter shape as the first handler, with richer
			// data points.
			return Response
				.AsJson(model);
		}

		#endregion
	}

}
