/*
 * Defines the JSON shape for per-date, per-country demographic counts of a track identified by
 * ISRC: a wrapper holding a sequence of items. Each item carries one count for every pairing of
 * four gender groups with eight age bands, 32 counts in all.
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
	public class SpotifyTrackDemographicViewModel
	{
		public IEnumerable<SpotifyTrackDemographicItemViewModel> Items { get; set; }
	}

	public class SpotifyTrackDemographicItemViewModel
	{
		/// <summary>
		/// Serialized through DateNoTimeConverter instead of the serializer's normal DateTime
		/// handling.
		/// </summary>
		[JsonConverter(typeof(DateNoTimeConverter))]
		public DateTime Date { get; set; }

		public string CountryCode { get; set; }

		public string Isrc { get; set; }

		/// <summary>
		/// Properties follow Gender{group}Age{lower}_{upper}; the bands are 0_17, 18_22, 23_27,
		/// 28_34, 35_44, 45_59 and 60_150, plus AgeUnknown below, each split into Female, Male,
		/// Neutral and Unknown.
		/// </summary>
		public int GenderFemaleAge0_17 { get; set; }

		public int GenderMaleAge0_17 { get; set; }

		public int GenderNeutralAge0_17 { get; set; }

		public int GenderUnknownAge0_17 { get; set; }

		public int GenderFemaleAge18_22 { get; set; }

		public int GenderMaleAge18_22 { get; set; }

		public int GenderNeutralAge18_22 { get; set; }

		public int GenderUnknownAge18_22 { get; set; }

		public int GenderFemaleAge23_27 { get; set; }

		public int GenderMaleAge23_27 { get; set; }

		public int GenderNeutralAge23_27 { get; set; }

		public int GenderUnknownAge23_27 { get; set; }

		public int GenderFemaleAge28_34 { get; set; }

		public int GenderMaleAge28_34 { get; set; }

		public int GenderNeutralAge28_34 { get; set; }

		public int GenderUnknownAge28_34 { get; set; }

		public int GenderFemaleAge35_44 { get; set; }

		public int GenderMaleAge35_44 { get; set; }

		public int GenderNeutralAge35_44 { get; set; }

		public int GenderUnknownAge35_44 { get; set; }

		public int GenderFemaleAge45_59 { get; set; }

		public int GenderMaleAge45_59 { get; set; }

		public int GenderNeutralAge45_59 { get; set; }

		public int GenderUnknownAge45_59 { get; set; }

		public int GenderFemaleAge60_150 { get; set; }

		public int GenderMaleAge60_150 { get; set; }

		public int GenderNeutralAge60_150 { get; set; }

		public int GenderUnknownAge60_150 { get; set; }

		/// <summary>
		/// Counts for listeners whose age band is not known, split by the same four gender groups.
		/// </summary>
		public int GenderFemaleAgeUnknown { get; set; }

		public int GenderMaleAgeUnknown { get; set; }

		public int GenderNeutralAgeUnknown { get; set; }

		public int GenderUnknownAgeUnknown { get; set; }
	}
}
