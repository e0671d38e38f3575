/*
 * Supplies Swagger documentation for the two default filtering routes. Each Describe key is a
 * route name and must match the name given when DefaultFilteringModule registers the route, so
 * renaming a route there needs the same change here. Both entries share one tag, which groups them
 * in the generated docs.
 */
namespace Sony.Norraro.AdminAPI.Modules.PublicData
{
	using Nancy;
	using Nancy.Metadata.Modules;
	using Nancy.Metadata.Swagger.Core;
	using Nancy.Metadata.Swagger.Fluent;
	using Sony.Norraro.AdminAPI.ViewModels;

	public class DefaultFilteringMetadataModule : MetadataModule<SwaggerRouteMetadata>
    {
		public DefaultFilteringMetadataModule()
		{
			string tag = "Default Filtering";

			Describe["GetDefaultFiltering"] =
				description => new SwaggerRouteMetadata(description).With(
					c => c.WithDescription("Get the default filtering values which should be used when searching for tracks. Primarily used by workout application.", tag)
					.WithDefaultResponse<DefaultFilteringSettingsViewModel>()
					);

			Describe["UpdateDefaultFiltering"] =
				description => new SwaggerRouteMetadata(description).With(
					c => c.WithDescription("Set the default filtering values which should be used when searching for tracks. Primarily used by workout application.", tag)
					.WithRequestModel<DefaultFilteringSettingsViewModel>()
					.WithDefaultResponse<DefaultFilteringSettingsViewModel>()
					.WithResponse(HttpStatusCode.BadRequest, "Missing or invalid parameter")
					);
		}
	}
}
