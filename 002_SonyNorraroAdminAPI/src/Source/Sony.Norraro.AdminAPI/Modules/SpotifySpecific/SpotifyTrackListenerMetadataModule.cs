/*
 * Defines the JSON shape for track listener counts: a list of items, each giving a Listeners count
 * for one ISRC, date and country, alongside a separate report date and report country.
 */
using Nancy.Metadata.Modules;
using Nancy.Metadata.Swagger.Core;
using Nancy.Metadata.Swagger.Fluent;
using Nancy.Metadata.Swagger.Model;
using Nancy.Routing;
using Newtonsoft.Json;
using Sony.Norraro.Utility.Serialization;
using System;
using System.Collections.Generic;

namespace Sony.Norraro.AdminAPI.Modules.SpotifySpecific
{
	public class SpotifyTrackListenerViewModel
	{
		public List<SpotifyTrackListenerItemViewModel> Items { get; set; }
	}

	public class SpotifyTrackListenerItemViewModel
	{
		public DateTime ReportDate { get; set; }

		public string ReportCountryCode { get; set; }

		public DateTime Date { get; set; }

		public string CountryCode { get; set; }

		public string Isrc { get; set; }

		public int Listeners { get; set; }
	}
}
