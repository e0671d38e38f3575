/*
 * Supplies Swagger documentation for the routes named GetPromotedPlaylist and SetPromotedPlaylist,
 * which read and set the playlist used for promoted tracks in the public API. The Describe keys
 * must match those route names for the descriptions to attach. Both routes take the countryCode
 * route value as the market id, and the set route documents a playlist URI body along with its 400
 * cases.
 */
namespace Sony.Norraro.AdminAPI.Modules.PublicData
{
	using Nancy;
	using Nancy.Metadata.Modules;
	using Nancy.Metadata.Swagger.Core;
	using Nancy.Metadata.Swagger.Fluent;
	using Sony.Norraro.AdminAPI.ViewModels;

	public class PromotedMetadataModule : MetadataModule<SwaggerRouteMetadata>
    {
		public PromotedMetadataModule()
		{
			string tag = "Promoted Tracks Playlist";

			Describe["GetPromotedPlaylist"] =
				description => new SwaggerRouteMetadata(description).With(
					c => c.WithDescription("Get the active Spotify playlist used to set promoted tracks in the public API.", tag)
					.WithRequestParameter("countryCode", description: "Market Id")
					.WithDefaultResponse<SpotifyUriViewModel>()
					);

			Describe["SetPromotedPlaylist"] =
				description => new SwaggerRouteMetadata(description).With(
					c => c.WithDescription("Set the active Spotify playlist used to set promoted tracks in the public API.", tag)
					.WithRequestParameter("countryCode", description: "Market Id")
					.WithRequestModel<SpotifyUriViewModel>()
					.WithDefaultResponse<SpotifyUriViewModel>()
					.WithResponse(HttpStatusCode.BadRequest, "Missing or invalid request parameters")
					.WithResponse(HttpStatusCode.BadRequest, "Specified uri is not a playlist")
					);
		}
	}
}
