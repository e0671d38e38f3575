/*
 * Serves three GET endpoints for Apple Music track analytics. Each reads a date range, a country
 * code and track ISRCs from the query string, and rejects the request with 400 when the
 * identifiers are missing. It then queries the injected AppleMusicTrackStreamsManager and maps the
 * results to view-model lists with the static AutoMapper instance before returning them as JSON.
 * Dates are read with a fallback window running from 30 days before today to today.
 */
using Nancy;
using Nancy.Metadata.Modules;
using Nancy.ModelBinding;
using Nancy.Responses;
using Nancy.Responses.Negotiation;
using Sony.Norraro.Applications;
using Sony.Norraro.Contracts.Abstractions;
using Sony.Norraro.Utility;
using Sony.Norraro.AppleMusic;
using System;
using System.Collections.Generic;
using System.Linq;
using Sony.Norraro.AppleMusic.Data.Streams;

namespace Sony.Norraro.AdminAPI.Modules.AppleMusic
{
    public class AppleMusicTrackStreamsModule : BaseModule
    {
        public AppleMusicTrackStreamsModule(
            IApplicationInstanceManager applicationInstanceManager, 
            AppleMusicTrackStreamsManager appleMusicTrackStreamsManager)
            : base(applicationInstanceManager)
        {

            // The third indexer argument marks the route as async, so the handler can await the
            // manager.
            Get["GetAppleMusicAnalyticsTrackDemographics", "/appleMusic/analytics/track/demographics", true] = async (parameters, cx) =>
            {
                // DateTime.Today is evaluated on every request, so the default window moves
                // forward each day.
                var startDate = ((string)Request.Query.startDate).ToDateTimeOrFallback(DateTime.Today.AddDays(-30));
                var endDate = ((string)Request.Query.endDate).ToDateTimeOrFallback(DateTime.Today);
                var countryCode = (string)Request.Query.countryCode;
                var isrc = (string)Request.Query.isrc;

                // Several ISRCs may be sent comma-separated: "A,B" becomes ["A","B"]. A missing
                // isrc parameter gives null here, which leads to the 400 below.
                var isrcList = isrc?.Split(',').ToList();

                if (isrcList == null || !isrcList.Any())
                {
                    return HttpStatusCode.BadRequest;
                }

                // The whole ISRC list goes to the manager in one call rather than one call per
                // track.
                var trackStreamDemographics = await appleMusicTrackStreamsManager.GetTrackStreamDemographicsAsync(isrcList, startDate, endDate, countryCode);

                // This depends on the static AutoMapper instance already having a mapping from the
                // manager's result type.
                var viewModels = AutoMapper.Mapper.Instance.Map<List<AppleMusicTrackDemographicsViewModel>>(trackStreamDemographics);

                return Response.AsJson(viewModels);
            };

            Get["GetAppleMusicAnalyticsTrackStreams", "/appleMusic/analytics/track/streams", true] = async (parameters, cx) =>
            {
                // The date handling and ISRC validation repeat the demographics route.
                var startDate = ((string)Request.Query.startDate).ToDateTimeOrFallback(DateTime.Today.AddDays(-30));
                var endDate = ((string)Request.Query.endDate).ToDateTimeOrFallback(DateTime.Today);
                var countryCode = (string)Request.Query.countryCode;
                var isrc = (string)Request.Query.isrc;

                var isrcList = isrc?.Split(',').ToList();

                if (isrcList == null || !isrcList.Any())
                {
                    return HttpStatusCode.BadRequest;
                }

                var trackStreams = await appleMusicTrackStreamsManager.GetTrackStreamAsync(isrcList, startDate, endDate, countryCode);

                var viewModels = AutoMapper.Mapper.Instance.Map<List<AppleMusicTrackStreamViewModel>>(trackStreams);

                return Response.AsJson(viewModels);
            };

            Get["GetAppleMusicAnalyticsTrackStreamContainer", "/appleMusic/analytics/trackContainer/streams", true] = async (parameters, cx) =>
            {
                var startDate = ((string)Request.Query.startDate).ToDateTimeOrFallback(DateTime.Today.AddDays(-30));
                var endDate = ((string)Request.Query.endDate).ToDateTimeOrFallback(DateTime.Today);
                var countryCode = (string)Request.Query.countryCode;
                var isrc = (string)Request.Query.isrc;
                // The containerId value is kept as one unsplit string.
                var containerIds = (string)Request.Query.containerId;

                if (string.IsNullOrWhiteSpace(isrc) || string.IsNullOrWhiteSpace(containerIds))
                {
                    return HttpStatusCode.BadRequest;
                }

                // Unlike the other two routes, isrc and containerIds are passed through as raw
                // strings, so any comma handling is left to the manager.
                var trackContainerStreams = await appleMusicTrackStreamsManager.GetTrackContainerStreamAsync(isrc, containerIds, startDate, endDate, countryCode);

                var viewModels = AutoMapper.Mapper.Instance.Map<List<AppleMusicTrackContainerStreamViewModel>>(trackContainerStreams);

                return Response.AsJson(viewModels);
            };

        }
    }
}
