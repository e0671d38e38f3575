/*
 * Defines the JSON shape for track stream figures: a sequence of items, each holding saves, skips
 * and streams for one ISRC, date and country.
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
	public class SpotifyTrackStreamViewModel
	{
		public IEnumerable<SpotifyTrackStreamItemViewModel> Items { get; set; }
	}

	public class SpotifyTrackStreamItemViewModel
	{
		/// <summary>
		/// Written through DateNoTimeConverter rather than the serializer's normal DateTime
		/// handling.
		/// </summary>
		[JsonConverter(typeof(DateNoTimeConverter))]
		public DateTime Date { get; set; }

		public string CountryCode { get; set; }

		public int Saves { get; set; }

		public int Skips { get; set; }

		public int Streams { get; set; }

		public string Isrc { get; set; }
	}
}
