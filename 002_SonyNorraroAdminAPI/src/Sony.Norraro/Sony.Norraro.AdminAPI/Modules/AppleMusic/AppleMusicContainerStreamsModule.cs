/*
 * Serves three GET routes over container stream analytics, all reading from the injected track
 * streams manager. The streams route parses a date window and filters from the query string,
 * fetches rows, maps them to view models with AutoMapper and returns them as JSON. The dates route
 * lists, per day in a window, the vendor ids that have data for DistributerId 1. The latest route
 * returns one date. The classes after the module shape these JSON bodies.
 */
using Nancy;
using Nancy.Validation;
using Sony.Norraro.AppleMusic;
using Sony.Norraro.AppleMusic.Data.Streams;
using Sony.Norraro.AppleMusic.Streams;
using Sony.Norraro.Applications;
using Sony.Norraro.ContentManagement.Data;
using Sony.Norraro.Contracts.Abstractions;
using Sony.Norraro.Utility;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Sony.Norraro.AdminAPI.Modules.AppleMusic
{
	public class AppleMusicContainerStreamsModule : BaseModule
	{
		public AppleMusicContainerStreamsModule(IApplicationInstanceManager applicationInstanceManager, AppleMusicTrackStreamsManager appleMusicTrackStreamsManager) : base(applicationInstanceManager)
		{
			// With no startDate or endDate, the fallbacks give a window from 30 days before today
			// up to today, both taken from the server's local date.
			Get["GetAppleMusicAnalyticsContainerStreams", "/appleMusic/analytics/container/streams", true] = async (parameters, cx) =>
			{
				DateTime startDate = ((string)Request.Query.startDate).ToDateTimeOrFallback(DateTime.Today.AddDays(-30));
				DateTime endDate = ((string)Request.Query.endDate).ToDateTimeOrFallback(DateTime.Today);
				string countryCode = (string)Request.Query.countryCode;
				string containerId = (string)Request.Query.containerId;
				// An empty or whitespace containerId is rejected with 400 before the manager is
				// called, while countryCode is passed on unchecked and may be null.
				if (string.IsNullOrWhiteSpace(containerId))
				{
					return HttpStatusCode.BadRequest;
				}
				List<AppleMusicContainerStream> streams = await appleMusicTrackStreamsManager.GetContainerStreamsAsync(containerId, startDate, endDate, countryCode);
				// Uses the static AutoMapper instance, so a map from AppleMusicContainerStream to
				// the view model must be configured before this route runs.
				List<AppleMusicContainerStreamViewModel> viewModels = AutoMapper.Mapper.Instance.Map<List<AppleMusicContainerStreamViewModel>>(streams);
				return Response.AsJson(viewModels, HttpStatusCode.OK);
			};
			Get["GetAppleMusicAnalyticsContainerStreamDates", "/appleMusic/analytics/container/dates", true] = async (parameters, cx) =>
			{
				DateTime startDate = ((string)Request.Query.startDate).ToDateTimeOrFallback(DateTime.Today.AddDays(-30));
				DateTime endDate = ((string)Request.Query.endDate).ToDateTimeOrFallback(DateTime.Today);
				// GetDates is called synchronously inside the async lambda, so this route blocks
				// its thread for the lookup.
				var dates = appleMusicTrackStreamsManager.GetDates(AppleS3FileType.ContainerStreams, startDate, endDate);
				var sonyDates = dates.Where(p => p.DistributerId == 1);
				// Entries for 1 June with vendors 5, 7 and 5 become one item, Date 1 June and
				// Vendors [5, 7, 5]. Duplicates stay because nothing applies Distinct, and groups
				// keep the order in which their dates first appear.
				var viewModels = sonyDates.GroupBy(p => p.Date).Select(p => new AppleMusicDateViewModel
				{
					Date = p.Key,
					Vendors = p.Select(pi => pi.VendorId).ToList()
				});
				return Response.AsJson(viewModels, HttpStatusCode.OK);
			};
			Get["GetAppleMusicAnalyticsContainerStreamDates", "/appleMusic/analytics/container/dates/latest", true] = async (parameters, cx) =>
			{
				// The single date is wrapped in a view model, so the JSON body is an object with a
				// Date member rather than a bare value.
				DateTime date = appleMusicTrackStreamsManager.GetLatestDates(AppleS3FileType.ContainerStreams);
				var viewModel = new AppleMusicLatestDateViewModel
				{
					Date = date
				};
				return Response.AsJson(viewModel, HttpStatusCode.OK);
			};
		}
	}
	public class AppleMusicLatestDateViewModel
	{
		[Newtonsoft.Json.JsonConverter(typeof(Norraro.Utility.Serialization.DateNoTimeConverter))]
		public DateTime Date { get; set; }
	}
	public class AppleMusicDateViewModel
	{
		[Newtonsoft.Json.JsonConverter(typeof(Norraro.Utility.Serialization.DateNoTimeConverter))]
		public DateTime Date { get; set; }
		public List<int> Vendors { get; set; }
	}
	/// <summary>
	/// AutoMapper matches members by name by default, so renaming one of these properties can leave
	/// it unfilled unless the source type or the map changes with it.
	/// </summary>
	public class AppleMusicContainerStreamViewModel
	{
		[Newtonsoft.Json.JsonConverter(typeof(Norraro.Utility.Serialization.DateNoTimeConverter))]
		public DateTime Date { get; set; }
		public string CountryCode { get; set; }
		public string ReportVendorId { get; set; }
		public string ContainerId { get; set; }
		public string ContainerName { get; set; }
		public string ContainerSubType { get; set; }
		/// <summary>
		/// ReportDate has no converter attribute, unlike Date, so it is written with the
		/// serializer's default DateTime format.
		/// </summary>
		public DateTime ReportDate { get; set; }
		public long ActionType1 { get; set; }
		public long ContainerSubtype0 { get; set; }
		public long ContainerSubtype1 { get; set; }
		public long ContainerSubtype10 { get; set; }
		public long ContainerSubtype11 { get; set; }
		public long ContainerSubtype2 { get; set; }
		public long ContainerSubtype3 { get; set; }
		public long ContainerSubtype4 { get; set; }
		public long ContainerSubtype5 { get; set; }
		public long ContainerSubtype6 { get; set; }
		public long ContainerSubtype7 { get; set; }
		public long ContainerSubtype8 { get; set; }
		public long ContainerSubtype9 { get; set; }
		public long ContainerType0 { get; set; }
		public long ContainerType1 { get; set; }
		public long ContainerType2 { get; set; }
		public long ContainerType3 { get; set; }
		public long ContainerType4 { get; set; }
		public long DeviceOs0 { get; set; }
		public long DeviceOs1 { get; set; }
		public long DeviceOs2 { get; set; }
		public long DeviceOs3 { get; set; }
		public long DeviceOs4 { get; set; }
		public long DeviceOs5 { get; set; }
		public long DeviceOs6 { get; set; }
		public long DeviceType0 { get; set; }
		public long DeviceType1 { get; set; }
		public long DeviceType2 { get; set; }
		public long EndReason0 { get; set; }
		public long EndReason1 { get; set; }
		public long EndReason2 { get; set; }
		public long Offline0 { get; set; }
		public long Offline1 { get; set; }
		public long Source0 { get; set; }
		public long Source1 { get; set; }
		public long Source2 { get; set; }
		public long Source3 { get; set; }
		public long Source4 { get; set; }
		public long Streams { get; set; }
	}
}
