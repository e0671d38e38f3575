/*
 * Supplies Swagger documentation for six buzz playlist routes through Nancy's metadata module
 * mechanism, and handles no requests itself. Each Describe entry is keyed by a route name. Its
 * lambda is invoked to build a SwaggerRouteMetadata when route metadata is read, so an entry is
 * only used if a route is registered under that exact name. The routes come in pairs: a JSON list
 * and a CSV export of the same playlists. The pairs are scoped by buzz user, by company within a
 * market, or by company alone.
 */
using Nancy;
using Nancy.Metadata.Modules;
using Nancy.Metadata.Swagger.Fluent;
using Sony.Norraro.AdminAPI.ViewModels;
using System.Collections.Generic;

namespace Sony.Norraro.AdminAPI.Modules.Buzz
{
    public class BuzzPlaylistMetadataModule : MetadataModule<Nancy.Metadata.Swagger.Core.SwaggerRouteMetadata>
    {
        public BuzzPlaylistMetadataModule()
        {
            // The key must match the route's registered name exactly; if either side is renamed,
            // that route gets no metadata from this module.
            Describe["GetBuzzPlaylists"] = description => description
                .With(c => c
                    .WithDescription("Get the playlists for the specified buzz user.", "Buzz Playlists")
                    .WithDefaultResponse<List<BuzzPlaylistViewModel>>()
                    .WithResponse(HttpStatusCode.BadRequest, "If missing or invalid buzz user id")
                    .WithRequestParameter("buzzId", "string", required: true, description: "Id of buzz user"));

            // CSV variant: it declares no default response model, only a 200 with a text
            // description, so Swagger shows no schema for the file body. Its buzzId parameter and
            // 400 case mirror GetBuzzPlaylists.
            Describe["GetBuzzPlaylistExcel"] = description => description
                .With(c => c
                    .WithDescription("Get the playlists for the specified buzz user in CSV-format.", "Buzz Playlists")
                    .WithResponse(HttpStatusCode.OK, "CSV-file containing the playlists")
                    .WithResponse(HttpStatusCode.BadRequest, "If missing or invalid buzz user id")
                    .WithRequestParameter("buzzId", "string", required: true, description: "Id of buzz user"));

            // The market-scoped pair requires two parameters, countryCode and companyId, and
            // documents 404 for an unknown company rather than 400 for a bad id.
            Describe["GetBuzzPlaylistForCompanyInMarket"] = description => description
                .With(c => c
                    .WithDescription("Get buzz playlists for the specified company id", "Buzz Playlists")
                    .WithDefaultResponse<List<BuzzPlaylistViewModel>>()
                    .WithResponse(HttpStatusCode.NotFound, "If the specified buzz company id can not be found")
                    .WithRequestParameter("countryCode", "string", required: true, description: "Market id or countryCode")
                    .WithRequestParameter("companyId", "string", required: true, description: "Id of the buzz company artist"));

            // Same parameters and 404 case as the JSON entry above, but with a described 200 in
            // place of a response model.
            Describe["GetBuzzPlaylistForCompanyInMarketExcel"] = description => description
                .With(c => c
                    .WithDescription("Get buzz playlists for the specified company id in CSV-format", "Buzz Playlists")
                    .WithResponse(HttpStatusCode.OK, "CSV-file containing the playlists")
                    .WithResponse(HttpStatusCode.NotFound, "If the specified artist can not be found")
                    .WithRequestParameter("countryCode", "string", required: true, description: "Market id or countryCode")
                    .WithRequestParameter("companyId", "string", required: true, description: "Id of the buzz company artist"));

            // Same as the market-scoped pair but without countryCode, so companyId is the only
            // required parameter.
            Describe["GetBuzzPlaylistForCompany"] = description => description
                .With(c => c
                    .WithDescription("Get buzz playlists for the specified company id", "Buzz Playlists")
                    .WithDefaultResponse<List<BuzzPlaylistViewModel>>()
                    .WithResponse(HttpStatusCode.NotFound, "If the specified buzz company id can not be found")
                    .WithRequestParameter("companyId", "string", required: true, description: "Id of the buzz company artist"));

            // CSV counterpart of the company-only list, again documenting the file as a plain 200
            // without a schema.
            Describe["GetBuzzPlaylistForCompanyExcel"] = description => description
                .With(c => c
                    .WithDescription("Get buzz playlists for the specified company id in CSV-format", "Buzz Playlists")
                    .WithResponse(HttpStatusCode.OK, "CSV-file containing the playlists")
                    .WithResponse(HttpStatusCode.NotFound, "If the specified artist can not be found")
                    .WithRequestParameter("companyId", "string", required: true, description: "Id of the buzz company artist"));
        }
    }
}
