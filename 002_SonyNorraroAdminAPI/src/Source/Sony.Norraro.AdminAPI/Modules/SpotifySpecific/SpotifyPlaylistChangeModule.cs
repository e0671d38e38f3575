/*
 * Exposes a GET endpoint at /spotify/playlistchanges that returns the change history of a Spotify
 * playlist as JSON, together with its swagger description. The handler reads playlistUri from the
 * query string, passes it to SpotifyPlaylistManager.GetPlaylistChangesAsync and serializes the
 * returned list of PlaylistChangeHistoryEntry. The metadata module is tied to the route only
 * through the shared route name GetSpotifyPlaylistChanges.
 */
using Nancy.Metadata.Modules;
using Nancy.Metadata.Swagger.Core;
using Nancy.Metadata.Swagger.Fluent;
using Nancy.Metadata.Swagger.Model;
using Sony.Norraro.Contracts.Abstractions;
using Sony.Norraro.Playlists.Spotify;
using System.Collections.Generic;

namespace Sony.Norraro.AdminAPI.Modules.SpotifySpecific
{
	/// <summary>
	/// The metadata module for <see cref="SpotifyPlaylistChangeModule"/>, generating swagger documentation for the endpoint.
	/// </summary>
	public class SpotifyPlaylistChangeMetadataModule : MetadataModule<SwaggerRouteMetadata>
	{
		public SpotifyPlaylistChangeMetadataModule()
		{
			var tag = "Spotify Playlist Change History";

			// The key must equal the route name registered in SpotifyPlaylistChangeModule, or the
			// swagger output loses this description.
			Describe["GetSpotifyPlaylistChanges"] = description => new SwaggerRouteMetadata(description)
				.With(endpoint => endpoint
					.WithDescription("Get changes made to playlist (currently only name changes)", new[] { tag })
					.WithRequestParameter("playlistUri", "string", description: "Spotify uri for the playlist")
					.WithDefaultResponse<List<Playlists.Spotify.Model.PlaylistChangeHistoryEntry>>());
		}
	}

	/// <summary>
	/// Module for querying the <see cref="SpotifyPlaylistChangeModule"/>.
	/// </summary>
	public class SpotifyPlaylistChangeModule : BaseModule
	{
		private readonly SpotifyPlaylistManager _spotifyPlaylistManager;

		public SpotifyPlaylistChangeModule(IApplicationInstanceManager applicationInstanceManager, SpotifyPlaylistManager spotifyPlaylistManager) : base(applicationInstanceManager)
		{
			_spotifyPlaylistManager = spotifyPlaylistManager;

			Get["GetSpotifyPlaylistChanges", "/spotify/playlistchanges", runAsync: true] = async (parameters, cx) =>
			{
				// No check is made here for a missing or empty playlistUri; whatever the query
				// yields goes straight to the manager.
				string playlistUri = Request.Query.playlistUri;
				List<Playlists.Spotify.Model.PlaylistChangeHistoryEntry> playlistChanges = await _spotifyPlaylistManager.GetPlaylistChangesAsync(playlistUri);

				return Response.AsJson(playlistChanges);
			};
		}
	}
}
