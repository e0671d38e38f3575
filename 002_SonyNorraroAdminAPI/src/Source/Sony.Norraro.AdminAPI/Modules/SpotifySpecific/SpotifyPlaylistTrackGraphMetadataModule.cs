/*
 * Serves a chart of one track's position in one Spotify playlist over a date range, with its
 * swagger description. The route turns the track into an ISRC, first from the stored track-id
 * lookup and then from the Spotify Web API, and answers 404 if none is found. Stored positions for
 * that ISRC come from the historic track list manager. ApplyCurrentTracklistPositionAsync then
 * patches or appends today's entry from the live tracklist. The result is mapped to one-based
 * graph entries, sorted by date, in a single-series GraphViewModel.
 */
using Nancy;
using Nancy.Metadata.Modules;
using Nancy.Metadata.Swagger.Core;
using Nancy.Metadata.Swagger.Fluent;
using Nancy.Metadata.Swagger.Model;
using Newtonsoft.Json;
using Sony.Norraro.AdminAPI.Config;
using Sony.Norraro.AdminAPI.Utility;
using Sony.Norraro.AdminAPI.ViewModels.Graph;
using Sony.Norraro.Contracts.Abstractions;
using Sony.Norraro.Contracts.Entities;
using Sony.Norraro.Playlists.Spotify;
using Sony.Norraro.Utility;
using Sony.Norraro.Utility.Extensions;
using Sony.Norraro.Utility.Serialization;
using Sony.Norraro.SpotifyWebAPI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Sony.Norraro.AdminAPI.Modules.SpotifySpecific
{
	/// <summary>
	/// The metadata module for <see cref="SpotifyPlaylistTrackGraphModule"/>, generating swagger documentation for the endpoint.
	/// </summary>
	public class SpotifyPlaylistTrackGraphMetadataModule : MetadataModule<SwaggerRouteMetadata>
	{
		public SpotifyPlaylistTrackGraphMetadataModule()
		{
			var tag = "Track in Playlist position graph";

			// Named after the route in SpotifyPlaylistTrackGraphModule so the description attaches
			// to it; the handler enforces "trackUri or ISRC" only through the 404 raised when no
			// ISRC results.
			Describe["PlaylistTrackGraphPosition"] = description => new SwaggerRouteMetadata(description)
				.With(endpoint => endpoint
					.WithDescription("Get the tracks position in the specific playlist over time. Lookup is based on ISRC. Either trackUri or ISRC is requrired.", new[] { tag })
					.WithRequestParameter("playlistUri", "string", description: "Spotify uri for the playlist")
					.WithRequestParameter("trackUri", "string", required: false, description: "Spotify uri for the track.")
					.WithRequestParameter("isrc", "string", required: false, description: "Isrc for the track")
					.WithRequestParameter("startDate", "string", required: false, description: "Start date of entries, default 30 days ago if not specified")
					.WithRequestParameter("endDate", "string", required: false, description: "End date of entries, default today if not specified")
					.WithDefaultResponse<GraphViewModel<SpotifyPlaylistTrackGraphModule.PlaylistTrackPositionSeriesViewModel>>());
		}
	}

	/// <summary>
	/// Module for querying the <see cref="SpotifyPlaylistTrackGraphModule"/>.
	/// </summary>
	public class SpotifyPlaylistTrackGraphModule : BaseModule
	{
		public SpotifyPlaylistTrackGraphModule(IApplicationInstanceManager applicationInstanceManager, SpotifyPlaylistHistoricTrackListManager historicTrackListManager, SpotifyPlaylistManager spotifyPlaylistManager, SpotifyWebApi spotifyWebApi) : base(applicationInstanceManager)
		{
			Get["PlaylistTrackGraphPosition", "/playlistTrackGraph/position", runAsync: true] = async (parameters, cx) =>
			{
				string playlistId = Request.GetRequiredPlaylistId();
				string trackUri = Request.Query.trackUri;
				string isrc = Request.Query.isrc;
				// The fallbacks are local calendar days, so with neither date given the range runs
				// from 30 days before today to today.
				DateTime startDate = ((string)Request.Query.startDate).ToDateTimeOrFallback(DateTime.Today.AddDays(-30));
				DateTime endDate = ((string)Request.Query.endDate).ToDateTimeOrFallback(DateTime.Today);

				// If track uri is passed, get isrc from source.
				if(trackUri != null)
				{
					// A supplied trackUri wins over any isrc query value, because isrc is
					// overwritten by whatever the lookups below produce.
					string trackId = new SpotifyLink((string)trackUri).ExtractTrackID();
					List<string> trackIdList = new List<string>() { trackId };

					// Try getting isrc from datawarehouse
					Dictionary<string, string> isrcResponse = await spotifyPlaylistManager.GetIsrcFromTrackIdAsync(trackIdList);
					isrc = isrcResponse.GetValueOrDefault(trackId);

					// Get isrc from spotify live api if not present in database
					if (string.IsNullOrWhiteSpace(isrc))
					{
						IEnumerable<SpotifyWebAPI.Model.Track> spotifyTrackResponse = await spotifyWebApi.GetAllTracksAsync(trackIdList);
						// The null-conditional chain leaves isrc null when the API returns
						// nothing, an empty sequence, or a track without external ids.
						isrc = spotifyTrackResponse?.FirstOrDefault()?.external_ids?.isrc;
					}
				}

				if(string.IsNullOrWhiteSpace(isrc))
				{
					var exception = new NancyStatusException((HttpStatusCode)404, "Could not get ISRC for track");
					throw exception;
				}

				// Get data from database
				List<Playlists.Spotify.Model.History.HistoricTrackPosition> positions = await historicTrackListManager.GetHistoricTrackPositionsAsync(playlistId, isrc, startDate, endDate);

				// Must run before the mapping below: it changes positions in place and may append
				// an entry that OrderBy then sorts into place.
				await ApplyCurrentTracklistPositionAsync(spotifyPlaylistManager, startDate, endDate, playlistId, isrc, positions);

				var viewModel = new GraphViewModel<PlaylistTrackPositionSeriesViewModel>
				{
					Series = new List<PlaylistTrackPositionSeriesViewModel>
					{
						new PlaylistTrackPositionSeriesViewModel
						{
							Entries = positions.Select(e => new TrackPositionGraphEntry {
								Date = e.Date,
								Position = e.Position+1,
								TrackCount = e.TotalTracks
							}).OrderBy(e => e.Date).ToList()
						},
					}
				};

				return Response.AsJson(viewModel);
			};
		}

		/// <summary>
		/// Overlays the live tracklist on today's point when today's UTC date lies within startDate
		/// to endDate inclusive. With the default range, today is included, so the playlist is
		/// fetched and the first track whose ISRC matches case-insensitively gives the position. An
		/// entry already dated today has only its Position replaced and keeps its TotalTracks.
		/// Otherwise a new entry is added, stamped with the current UTC time and the live track
		/// count. If the track is not in the live list, positions is left as it was.
		/// </summary>
		private async Task ApplyCurrentTracklistPositionAsync(SpotifyPlaylistManager spotifyPlaylistManager, DateTime startDate, DateTime endDate, string playlistId, string isrc, List<Playlists.Spotify.Model.History.HistoricTrackPosition> positions)
		{
			var today = DateTime.UtcNow.Date;
			if (today >= startDate && today <= endDate)
			{
				// Fetch the most current tracklist position if in range for today.
				var currentTracks = await spotifyPlaylistManager.GetTrackListWithDataByIdAsync(playlistId);
				var specificTrack = currentTracks.Where(t => isrc.Equals(t.ISRC, StringComparison.InvariantCultureIgnoreCase)).ToList();

				if (specificTrack.Any())
				{
					var currentPosition = specificTrack.First().Position;
					var todaysPosition = positions.FirstOrDefault(p => p.Date.Date == today);
					if (todaysPosition != null)
					{
						todaysPosition.Position = currentPosition;
					}
					else
					{
						positions.Add(new Playlists.Spotify.Model.History.HistoricTrackPosition
						{
							Date = DateTime.UtcNow,
							Position = currentPosition,
							TotalTracks = currentTracks.Count()
						});
					}
				}
			}
		}

		public class PlaylistTrackPositionSeriesViewModel
		{
			public List<TrackPositionGraphEntry> Entries { get; set; }
		}

		public class TrackPositionGraphEntry
		{
			public DateTime Date { get; set; }

			public int Position { get; set; }

			public int TrackCount { get; set; }
		}
	}

}
