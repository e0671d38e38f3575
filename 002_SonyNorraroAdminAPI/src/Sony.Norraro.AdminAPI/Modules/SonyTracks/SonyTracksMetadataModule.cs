/*
 * Supplies Swagger descriptions for the Sony-check routes: the album check, the listing of ISRC
 * overrides, and setting or removing an override. Each entry is keyed by the route's name, wraps
 * that route's description in SwaggerRouteMetadata and adds summary text, the "Is Sony" tag,
 * request parameters with their locations, and a response type or status. Nothing here handles
 * requests. A description only attaches if its key matches the name a route is registered under.
 */
using Nancy;
using Nancy.Metadata.Modules;
using Nancy.Metadata.Swagger.Core;
using Nancy.Metadata.Swagger.Fluent;
using System.Collections.Generic;
using Sony.Norraro.Contracts;
using Sony.Norraro.Contracts.Entities;

namespace Sony.Norraro.AdminAPI.Modules.SonyTracks
{
	public class SonyTracksMetadataModule : MetadataModule<SwaggerRouteMetadata>
	{
		public SonyTracksMetadataModule()
		{
			// Both parameters are flagged required and read from the query string. The documented
			// response is a list of SonyTracksModule.IsSonyAlbumViewModel.
			Describe["IsAlbumSony"] = description =>
				new SwaggerRouteMetadata(description).With(c => c
					.WithDescription("Check if albums are by Sony.", "Is Sony")
					.WithRequestParameter("upc", "string", null, true, "Upc of the albums to check. Possible to send multiple via comma or multiple parameters.", "query")
					.WithRequestParameter("market", "string", null, true, "Market used to check IsSony. ", "query")
					.WithDefaultResponse<List<SonyTracksModule.IsSonyAlbumViewModel>>()
					);

			// The response is documented as a nested list (a list of lists of IsrcOverride), not
			// as a flat list.
			Describe["GetISRCOverrides"] = description =>
				new SwaggerRouteMetadata(description).With(c => c
					.WithDescription("Gets all existing ISRC overrides for manually overriding UPC-based \"Is sony\"", "Is Sony")
					.WithDefaultResponse<List<List<IsrcOverride>>>()
					);

			// ISRC is documented as a path segment and the others as query parameters. All four
			// are flagged required and typed as string, including the boolean-like isSony and
			// setGlobal. Success is documented as 202 Accepted.
			Describe["SetISRCoverride"] = description =>
				new SwaggerRouteMetadata(description).With(c => c
					.WithDescription("Sets an ISRC override for a specific ISRC for one or many countries, or globally.", "Is Sony")
					.WithRequestParameter("ISRC", "string", null, true, "ISRC to set override for", "path")
					.WithRequestParameter("isSony", "string", null, true, "Sets value of \"is Sony\" for specified ISRC", "query")
					.WithRequestParameter("countryCodes", "string", null, true, "Comma-separated list of country codes to set override for (individual country overrides global)", "query")
					.WithRequestParameter("setGlobal", "string", null, true, "If true, sets a global override for all countries (as well as for unspecified market)", "query")
					.WithResponse(HttpStatusCode.Accepted, "Isrc override has been added to database.")
					);

			// This follows SetISRCoverride's layout, with removeGlobal and removeAll in place of
			// isSony and setGlobal. Success is again documented as 202 Accepted.
			Describe["RemoveISRCoverride"] = description =>
				new SwaggerRouteMetadata(description).With(c => c
					.WithDescription("Removes an ISRC override for a specific ISRC for one or many countries, or globally.", "Is Sony")
					.WithRequestParameter("ISRC", "string", null, true, "ISRC to remove override for", "path")
					.WithRequestParameter("countryCodes", "string", null, true, "Comma-separated list of country codes to remove override for (individual country overrides global)", "query")
					.WithRequestParameter("removeGlobal", "string", null, true, "If true, removes the global override for all countries", "query")
					.WithRequestParameter("removeAll", "string", null, true, "If true, ignores countryCodes and removeGlobal parameters and removes all override entries for the specified ISRC", "query")
					.WithResponse(HttpStatusCode.Accepted, "Isrc override has been removed from database.")
					);
		}
	}
}
