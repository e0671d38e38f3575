/*
 * Serves four GET endpoints under /spotifyAnalytics/track that read a date range, a country code
 * and one or more ISRCs from the query string, ask SpotifyAnalyticsManager for track data and
 * return it as JSON view models. The savesAndSkips, streams and demographics routes hand off to
 * private handlers through LogActionWrapper.Execute, which gets the logger, a route label and the
 * extracted request data. The listeners route does its work inline, without that wrapper. Every
 * route defaults the window to the last 30 days up to today and answers 400 "isrc is required."
 * when isrc is absent. Results are shaped by generic manager calls, AutoMapper, or a
 * field-by-field copy.
 */
using Nancy;
using Sony.Norraro.Contracts.Abstractions;
using Sony.Norraro.Contracts.Definitions;
using Sony.Norraro.SpotifyAnalytics;
using Sony.Norraro.SpotifyAnalytics.Data;
using Sony.Norraro.AdminAPI.ViewModels.Spotify.Analytics;
using Sony.Norraro.Utility;
using Sony.Norraro.Utility.Logging;
using System;
using System.Threading.Tasks;
using System.Linq;
using System.Collections.Generic;
using AutoMapper;

namespace Sony.Norraro.AdminAPI.Modules.SpotifySpecific
{
  public class SpotifyAnalyticsTrackModule : BaseModule
  {
    /// <summary>
    /// Shared by all four routes; it does the data retrieval, while this module only parses and
    /// validates the query and shapes the response.
    /// </summary>
    private readonly SpotifyAnalyticsManager _spotifyAnalyticsManager;
		private readonly MappingUtility _mappingUtility;
    public SpotifyAnalyticsTrackModule( IApplicationInstanceManager applicationInstanceManager, SpotifyAnalyticsManager spotifyAnalyticsManager, MappingUtility mappingUtility, ILogger logger )
      : base( applicationInstanceManager, logger )
    {
			_mappingUtility = mappingUtility;
      _spotifyAnalyticsManager = spotifyAnalyticsManager;

		  // The third indexer argument registers the route as asynchronous, which is why the
		  // handler receives a cancellation token and can await the wrapped call.
		  Get[ "GetSpotifyAnalyticsTrackSavesAndSkips", "/spotifyAnalytics/track/savesAndSkips", true ] = async ( parameters, cx ) =>
		  {
			  return await LogActionWrapper.Execute(() => GetSpotifyAnalyticsTrackSavesAndSkips(Request), Logger, "/spotifyAnalytics/track/savesAndSkips -> GetSpotifyAnalyticsTrackSavesAndSkips", ExtractRequestData(Request));
		  };

			Get[ "GetSpotifyAnalyticsTrackStreams", "/spotifyAnalytics/track/streams", true ] = async ( parameters, cx ) =>
			{
				return await LogActionWrapper.Execute(() => GetSpotifyAnalyticsTrackStreams(mappingUtility, Request), Logger, "/spotifyAnalytics/track/streams -> GetSpotifyAnalyticsTrackStreams", ExtractRequestData(Request));
			};

			Get["GetSpotifyAnalyticsTrackDemographics", "/spotifyAnalytics/track/demographics", true] = async (parameters, cx) =>
			{
				return await LogActionWrapper.Execute(() => GetSpotifyAnalyticsTrackDemographics(Request), Logger, "/spotifyAnalytics/track/demographics -> GetSpotifyAnalyticsTrackDemographics", ExtractRequestData(Request));
			};

		  Get[ "GetSpotifyAnalyticsTrackListeners", "/spotifyAnalytics/track/listeners", true ] = async ( parameters, cx ) =>
		  {
				// An unparsable or missing startDate falls back to today minus 30 days, and
				// endDate falls back to today, so a bare request covers the last month.
				var startDate = ((string)this.Request.Query.startDate).ToDateTimeOrFallback( DateTime.Today.AddDays( -30 ) );
				var endDate = ((string)this.Request.Query.endDate).ToDateTimeOrFallback( DateTime.Today );
        var countryCode = (string)this.Request.Query.countryCode;
        var isrc = (string)this.Request.Query.isrc;
				// Splitting turns "X1,X2" into two ISRC entries; a missing isrc gives null, which
				// the next check turns into a 400.
				var isrcs = isrc?.Split(',').ToList();

				if (isrcs == null || !isrcs.Any())
				{
					return new Response()
					{
						StatusCode = HttpStatusCode.BadRequest,
						ReasonPhrase = "isrc is required."
					};
				}

				var data = await _spotifyAnalyticsManager.GetTrackListenersAsync(isrcs, startDate, endDate, countryCode);
				// Uses the static AutoMapper configuration, so a map from the manager's listener
				// items to SpotifyTrackListenerItemViewModel has to be registered there or this
				// call throws.
				var mappedData = AutoMapper.Mapper.Map<List<SpotifyTrackListenerItemViewModel>>(data);
				var viewModel = new SpotifyTrackListenerViewModel()
				{
					Items = mappedData
				};
				return this.Response.AsJson(viewModel);
			};
    }

		/// <summary>
		/// Accepts a single isrc string rather than a split list and passes it to the manager
		/// unchanged.
		/// </summary>
		private async Task<Response> GetSpotifyAnalyticsTrackSavesAndSkips(Request request)
		{
			var startDate = ((string)request.Query.startDate).ToDateTimeOrFallback(DateTime.Today.AddDays(-30));
			var endDate = ((string)request.Query.endDate).ToDateTimeOrFallback(DateTime.Today);
			var countryCode = (string)request.Query.countryCode;
			var isrc = (string)request.Query.isrc;

			// Rejects null, empty and whitespace-only isrc values before any manager call is made.
			if (string.IsNullOrWhiteSpace(isrc))
			{
				return new Response
				{
					StatusCode = HttpStatusCode.BadRequest,
					ReasonPhrase = "isrc is required."
				};
			}

			// The generic argument makes the manager return items already in view-model form, so
			// no mapping step follows.
			var allTrackSkipSaves = await _spotifyAnalyticsManager.GetTrackSkipSavesAsync<SpotifyTrackStreamItemViewModel>(isrc, startDate, endDate, countryCode);

			var viewModel = new SpotifyTrackStreamViewModel()
			{
				Items = allTrackSkipSaves
			};

			return this.Response.AsJson(viewModel);
		}

		/// <summary>
		/// Unlike the other handlers, this one takes a comma-separated ISRC list and an optional
		/// licensor that narrows the lookup to one analytics account.
		/// </summary>
		private async Task<Response> GetSpotifyAnalyticsTrackStreams(MappingUtility mappingUtility, Request request)
		{
			var startDate = ((string)request.Query.startDate).ToDateTimeOrFallback(DateTime.Today.AddDays(-30));
			var endDate = ((string)request.Query.endDate).ToDateTimeOrFallback(DateTime.Today);
			var countryCode = (string)request.Query.countryCode;
			var isrc = (string)request.Query.isrc;

			var isrcs = isrc?.Split(',').ToList();

			if (isrcs == null || !isrcs.Any())
			{
				return new Response()
				{
					StatusCode = HttpStatusCode.BadRequest,
					ReasonPhrase = "isrc is required."
				};
			}

			var licensor = (string)request.Query.licensor;

			// Stays null when licensor is blank, and the manager is then called with no account
			// filter.
			SpotifyAnalyticsAccount? spotifyAnalyticsAccountEnum = null;

			if (!string.IsNullOrWhiteSpace(licensor))
				spotifyAnalyticsAccountEnum = mappingUtility.SpotifyAnalyticsAccountFromString(licensor);

			var streams = await _spotifyAnalyticsManager.GetTrackStreamsAsync(isrcs, startDate, endDate, countryCode, spotifyAnalyticsAccountEnum);

			var data = new SpotifyAnalyticsTrackStreamViewModel()
			{
				Items = streams.Select(BuildAnalyticsTrackStreamViewModel).ToList()
			};

			return this.Response.AsJson(data);
		}

		/// <summary>
		/// Like the saves-and-skips handler, this one uses a single isrc string and a generic
		/// manager call that returns view-model items directly.
		/// </summary>
		private async Task<Response> GetSpotifyAnalyticsTrackDemographics(Request request)
		{
			var startDate = ((string)request.Query.startDate).ToDateTimeOrFallback(DateTime.Today.AddDays(-30));
			var endDate = ((string)request.Query.endDate).ToDateTimeOrFallback(DateTime.Today);
			var countryCode = (string)request.Query.countryCode;
			var isrc = (string)request.Query.isrc;

			if (string.IsNullOrWhiteSpace(isrc))
			{
				return new Response
				{
					StatusCode = HttpStatusCode.BadRequest,
					ReasonPhrase = "isrc is required."
				};
			}
			var trackDemographics = await _spotifyAnalyticsManager.GetTrackDemographicsAsync<SpotifyTrackDemographicItemViewModel>(isrc, startDate, endDate, countryCode);

			var viewModel = new SpotifyTrackDemographicViewModel()
			{
				Items = trackDemographics
			};

			return this.Response.AsJson(viewModel);
		}

    /// <summary>
    /// Copies the raw snake_case fields of a stream row into the PascalCase item view model one
    /// property at a time; a new field on either side has to be added here as well.
    /// </summary>
    private SpotifyAnalyticsTrackStreamItemViewModel BuildAnalyticsTrackStreamViewModel(SpotifyTrackStream trackStream)
    {
      return new SpotifyAnalyticsTrackStreamItemViewModel()
      {
        CountryCode = trackStream.country_code,
        DeviceOsAndroid = trackStream.device_os_android,
        DeviceOsBlackberry = trackStream.device_os_blackberry,
        DeviceOsBrowser = trackStream.device_os_browser,
        DeviceOsIos = trackStream.device_os_ios,
        DeviceOsLinux = trackStream.device_os_linux,
        DeviceOsMac = trackStream.device_os_mac,
        DeviceOsOther = trackStream.device_type_other,
        DeviceOsWindows = trackStream.device_os_windows,
        DeviceTypeBuiltinCarApplication = trackStream.device_type_builtin_car_application,
        DeviceTypeCellPhone = trackStream.device_type_cell_phone,
        DeviceTypeConnectedAudioDevice = trackStream.device_type_connected_audio_device,
        DeviceTypeGamingConsole = trackStream.device_type_gaming_console,
        DeviceTypeOther = trackStream.device_type_other,
        DeviceTypePersonalComputer = trackStream.device_type_personal_computer,
        DeviceTypeSmartTvDevice = trackStream.device_type_smart_tv_device,
        DeviceTypeTablet = trackStream.device_type_tablet,
        Isrc = trackStream.isrc,
        RepeatPlay = trackStream.repeat_play,
        ShufflePlay = trackStream.shuffle_play,
        SourceAlbum = trackStream.source_album,
        SourceArtist = trackStream.source_artist,
        SourceChart = trackStream.source_chart,
        SourceCollection = trackStream.source_collection,
        SourceOther = trackStream.source_other,
        SourceOthersPlaylist = trackStream.source_others_playlist,
        SourceRadio = trackStream.source_radio,
        SourceSearch = trackStream.source_search,
        Streams = trackStream.streams
      };
    }
  }
}
