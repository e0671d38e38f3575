/*
 * Registers three Nancy GET routes that return Apple Music streaming analytics as JSON. The market
 * overview merges daily storefront stream summaries, playlist stream records and editorial
 * playlist counts, matching storefront codes regardless of case. It totals these over 28- and
 * 56-day windows that end at the end date. The market graph returns a per-storefront daily series
 * of summed stream counters. The playlist graph narrows all playlist stream records to one
 * playlist and date range and returns daily total streams per storefront.
 */
using Nancy;
using Sony.Norraro.AdminAPI.ViewModels;
using Sony.Norraro.AdminAPI.ViewModels.Graph;
using Sony.Norraro.AppleMusic;
using Sony.Norraro.AppleMusic.Data.Internal;
using Sony.Norraro.AppleMusic.Playlists;
using Sony.Norraro.Contracts.Definitions;
using Sony.Norraro.Contracts.Abstractions;
using Sony.Norraro.Utility;
using Sony.Norraro.Utility.Extensions;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Sony.Norraro.AdminAPI.Modules.AppleMusic
{
	public class AppleMusicStreamsModule : BaseModule
    {
	    /// <summary>
	    /// Routes are registered once here, and each route lambda captures the injected managers
	    /// for use on every request.
	    /// </summary>
	    public AppleMusicStreamsModule(
		    IApplicationInstanceManager applicationInstanceManager,
		    AppleMusicStreamsManager appleMusicStreamsManager,
		    AppleMusicApi appleMusicApi,
			AppleMusicPlaylistManager playlistManager)
			: base(applicationInstanceManager)
		{
			// Registered with runAsync because the handler awaits two asynchronous manager calls.
			Get["GetAppleMusicAnalyticsMarketOverview", "/appleMusic/analytics/marketOverview", runAsync: true] = async (parameters, cx) =>
			{
				var startDate = (string)Request.Query.startDate;

				var endDate = (string)Request.Query.endDate;
				// With neither date given, the range is 56 days before today through today. With
				// only startDate given, for example the 1st of January, the end falls 56 days
				// later, on the 26th of February.
				var startDateValue = startDate.ToDateTimeOrFallback(DateTime.Today.AddDays(-56));
				var endDateValue = endDate.ToDateTimeOrFallback(startDateValue.AddDays(56));

				var streamSummary = appleMusicStreamsManager.GetStorefrontStreams(startDateValue, endDateValue);

				// Rows are grouped per storefront so that each storefront can be looked up by
				// code, case-insensitively, while the union of storefronts is walked below.
				var streamSummaryDic = streamSummary.GroupBy(p => p.Storefront).ToDictionary(k => k.Key, v => v, StringComparer.InvariantCultureIgnoreCase);

				var playlistStreams = await appleMusicStreamsManager.GetMarketPlaylistStreamsAsync(startDateValue, endDateValue);
				var playlistStreamsDic = playlistStreams.GroupBy(p => p.Storefront).ToDictionary(k => k.Key, v => v, StringComparer.InvariantCultureIgnoreCase);

				var playlistOverview = await playlistManager.GetPlaylistCountryOverviewAsync(StaticBuzzCategory.Editorial);
				// Country codes in the editorial overview must be unique ignoring case, or
				// ToDictionary throws.
				var playlistOverviewDic = playlistOverview.ToDictionary(k => k.CountryCode, v => v, StringComparer.InvariantCultureIgnoreCase);
				// Storefronts come only from the two stream sources, so a country present only in
				// the playlist overview gets no entry. Distinct uses the ignore-case comparer
				// because Union compares with the default comparer.
				var allStorefronts = streamSummaryDic.Select(p=>p.Key).Union(playlistStreamsDic.Select(p=>p.Key)).Distinct(StringComparer.InvariantCultureIgnoreCase).ToList();
				var storefrontOverviews = new List<AppleMusicMarketAnalyticsOverviewViewModel>();
				foreach (var storefront in allStorefronts)
				{
					// Either lookup is null when the storefront appears in only one source. The
					// null-conditional chains below then leave those fields null rather than zero.
					var streamsummaryForStorefront = streamSummaryDic.GetValueOrDefault(storefront);
					var playlistStreamSummaryForStorefront = playlistStreamsDic.GetValueOrDefault(storefront);
					// Both windows count back from the end date, not from the start, and the
					// strict comparison excludes the boundary day. For an end of the 31st of
					// March, the 28-day window keeps dates from the 4th of March onward. If the
					// requested start is later than end minus 56 days, the 56-day window only
					// holds what was fetched.
					var daysAgo28 = endDateValue.AddDays(-28);
					var daysAgo56 = endDateValue.AddDays(-56);
					var summaries28Days = streamsummaryForStorefront?.Where(p => p.Date > daysAgo28).ToList();
					var summaries56Days = streamsummaryForStorefront?.Where(p => p.Date > daysAgo56).ToList();
					var playlistSummaries28Days = playlistStreamSummaryForStorefront?.Where(p => p.Date > daysAgo28).ToList();
					var playlistSummaries56Days = playlistStreamSummaryForStorefront?.Where(p => p.Date > daysAgo56).ToList();

					// The PlaylistStreams fields count only artist, editorial and curator playlist
					// streams. The Sony playlist fields keep only rows in the editorial buzz
					// category. The user fields are sums of per-day counts.
					var viewModel = new AppleMusicMarketAnalyticsOverviewViewModel
					{
						MarketCode = storefront.ToLowerInvariant(),
						Streams28Days = summaries28Days?.Sum(pi => pi.TotalStreams),
						Streams56Days = summaries56Days?.Sum(pi => pi.TotalStreams),
						PlaylistStreams28Days = summaries28Days?.Sum(pi => GetOtherPlaylistsStreams(pi)),
						PlaylistStreams56Days = summaries56Days?.Sum(pi => GetOtherPlaylistsStreams(pi)),
						Users28Days = summaries28Days?.Sum(p => p.TotalListeners),
						Users56Days =  summaries56Days?.Sum(p => p.TotalListeners),
						PlaylistCount =  playlistOverviewDic.GetValueOrDefault(storefront)?.PlaylistCount,
						MarketOwnedSonyPlaylistStreams28Days = playlistSummaries28Days?.Where(p=>p.BuzzCategoryId == (int)StaticBuzzCategory.Editorial).Sum(p => p.LocalStreams),
						MarketOwnedSonyPlaylistStreams56Days = playlistSummaries56Days?.Where(p=>p.BuzzCategoryId == (int)StaticBuzzCategory.Editorial).Sum(p => p.LocalStreams),
						MarketOwnedSonyPlaylistUsers28Days = playlistSummaries28Days?.Where(p=>p.BuzzCategoryId == (int)StaticBuzzCategory.Editorial).Sum(p => p.LocalUniqueUsers),
						MarketOwnedSonyPlaylistUsers56Days = playlistSummaries56Days?.Where(p=>p.BuzzCategoryId == (int)StaticBuzzCategory.Editorial).Sum(p => p.LocalUniqueUsers),
						SonyPlaylistStreams28Days = playlistSummaries28Days?.Where(p=>p.BuzzCategoryId == (int)StaticBuzzCategory.Editorial).Sum(p => p.TotalStreams),
						SonyPlaylistStreams56Days = playlistSummaries56Days?.Where(p=>p.BuzzCategoryId == (int)StaticBuzzCategory.Editorial).Sum(p => p.TotalStreams),
						SonyPlaylistUsers28Days = playlistSummaries28Days?.Where(p=>p.BuzzCategoryId == (int)StaticBuzzCategory.Editorial).Sum(p => p.TotalUniqueUsers),
						SonyPlaylistUsers56Days = playlistSummaries56Days?.Where(p=>p.BuzzCategoryId == (int)StaticBuzzCategory.Editorial).Sum(p => p.TotalUniqueUsers),
						PlaylistUsers28Days = summaries28Days?.Sum(pi => pi.ContainerOtherPlaylistsUsers),
						PlaylistUsers56Days = summaries56Days?.Sum(pi => pi.ContainerOtherPlaylistsUsers)
					};

					storefrontOverviews.Add(viewModel);
				}

				return Response.AsJson(storefrontOverviews);
			};

			// A synchronous route, because the manager call it makes is synchronous. It defaults
			// to the last 30 days ending today.
			Get["GetAppleMusicAnalyticsMarketGraph", "/appleMusic/analytics/marketGraph"] = parameters =>
			{
				var startDate = (string)Request.Query.startDate;
				var endDate = (string)Request.Query.endDate;

				var startDateValue = startDate.ToDateTimeOrFallback(DateTime.Today.AddDays(-30));
				var endDateValue = endDate.ToDateTimeOrFallback(DateTime.Today);

				var streamSummary = appleMusicStreamsManager.GetStorefrontStreams(startDateValue, endDateValue);
				// Rows are grouped by storefront and then by date. Each graph entry sums every row
				// for that storefront and day, so duplicate rows add together.
				var seriesSummary = streamSummary.GroupBy(p=>p.Storefront).Select(s=>new AppleMusicDataSummarySeriesViewModel
				{
					CountryCode = s.Key,
					MarketName = null,
					Entries = s.GroupBy(d=>d.Date).Select(p=>new GraphEntry<AppleMusicStreamDataSummaryViewModel>
					{
						Date = p.Key,
						Value = new AppleMusicStreamDataSummaryViewModel
						{
							TotalStreams = p.Sum(t=>t.TotalStreams),
							ContainerPlaylistStreams = p.Sum(t=>t.ContainerPlaylistStreams),
							ContainerOtherPlaylistsUsers = p.Sum(t=>t.ContainerOtherPlaylistsUsers),
							ContainerSubTypeArtistPlaylist = p.Sum(t=>t.ContainerSubTypeArtistPlaylist),
							ContainerSubTypeCuratorPlaylist = p.Sum(t=>t.ContainerSubTypeCuratorPlaylist),
							ContainerSubTypeEditorialPlaylist = p.Sum(t=>t.ContainerSubTypeEditorialPlaylist),
							ContainerSubTypeEditorialStation = p.Sum(t=>t.ContainerSubTypeEditorialStation),
							ContainerSubTypeFormatStation = p.Sum(t=>t.ContainerSubTypeFormatStation),
							ContainerSubTypeNonApplicable = p.Sum(t=>t.ContainerSubTypeNonApplicable),
							ContainerSubTypePersonalMixPlaylist = p.Sum(t=>t.ContainerSubTypePersonalMixPlaylist),
							ContainerSubTypePrivateUserPlaylist = p.Sum(t=>t.ContainerSubTypePrivateUserPlaylist),
							ContainerSubTypeSeeded = p.Sum(t=>t.ContainerSubTypeSeeded),
							ContainerAlbumStreams = p.Sum(t=>t.ContainerAlbumStreams),
							ContainerRadioStreams = p.Sum(t=>t.ContainerRadioStreams),
							ContainerNoneStreams = p.Sum(t=>t.ContainerNoneStreams),
							SourceDiscoveryStreams = p.Sum(t=>t.SourceDiscoveryStreams),
							SourceSearchStreams = p.Sum(t=>t.SourceSearchStreams),
							SourceLibraryStreams = p.Sum(t=>t.SourceLibraryStreams),
							SourceOtherStreams = p.Sum(t=>t.SourceOtherStreams),
							TotalListeners = p.Sum(t=>t.TotalListeners)
						}
					}).ToList()
				}).ToList();
				// Filter returns the resolved dates, so the client sees any fallbacks that were
				// applied.
				var model = new AppleMusicStreamsDataSummaryViewModel
				{
					Series = seriesSummary,
					Filter = new DateFilter
					{
						StartDate = startDateValue,
						EndDate = endDateValue
					}
				};

				return Response.AsJson(model);
			};

			Get["GetAppleAnalyticsMarketGraph", "/appleMusic/analytics/playlistGraph"] = parameters =>
			{
				var playlistId = (string)Request.Query.playlistId;
				var startDate = (string)Request.Query.startDate;
				var endDate = (string)Request.Query.endDate;

				var startDateValue = startDate.ToDateTimeOrFallback(DateTime.Today.AddDays(-30));
				var endDateValue = endDate.ToDateTimeOrFallback(DateTime.Today);

				// All playlist stream records are fetched and filtered in memory. Both date bounds
				// are exclusive, so records on the start or end date are left out.
				var streamSummary = appleMusicStreamsManager.GetPlaylistStreams();
				streamSummary = streamSummary.Where(p => p.Date > startDateValue && p.Date < endDateValue && p.PlaylistId == playlistId).ToList();
				// Uses the Spotify summary view models and fills only TotalStreams, casting the
				// daily sum to int.
				var seriesSummary = streamSummary.GroupBy(p=>p.Storefront).Select(s=>new SpotifyStreamsDataSummarySeriesViewModel
				{
					CountryCode = s.Key,
					MarketName = null,
					Entries = s.GroupBy(d=>d.Date).Select(p=>new GraphEntry<SpotifyStreamDataSummaryViewModel>
					{
						Date = p.Key,
						Value = new SpotifyStreamDataSummaryViewModel
						{
							TotalStreams = (int)p.Sum(t=>t.TotalStreams),
		                }
					}).ToList()
				}).ToList();

				var model = new SpotifyStreamsDataSummaryViewModel
				{
					Series = seriesSummary,
					Filter = new DateFilter
					{
						StartDate = startDateValue,
						EndDate = endDateValue
					}
				};

				return Response.AsJson(model);
			};
        }

		/// <summary>
		/// Adds the artist, editorial and curator playlist subtype counts for one daily row. For
		/// example, 10 + 25 + 5 gives 40. The market overview uses it for its PlaylistStreams
		/// totals.
		/// </summary>
		private static long GetOtherPlaylistsStreams(AppleMusicStreamSummary pi)
		{
			return pi.ContainerSubTypeArtistPlaylist + pi.ContainerSubTypeEditorialPlaylist + pi.ContainerSubTypeCuratorPlaylist;
		}
    }
}
