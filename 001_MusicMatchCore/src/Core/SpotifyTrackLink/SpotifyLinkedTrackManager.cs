/*
 * Passes linked-track saves and lookups straight to SpotifyLinkedTrackFactory, adding no caching,
 * validation or filtering of its own.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Sony.Norraro.Contracts.Entities;

namespace Sony.Norraro.Core.SpotifyTrackLink
{
	public class SpotifyLinkedTrackManager
	{
		private readonly SpotifyLinkedTrackFactory _spotifyLinkedTrackFactory;

		public SpotifyLinkedTrackManager(SpotifyLinkedTrackFactory spotifyLinkedTrackFactory)
		{
			_spotifyLinkedTrackFactory = spotifyLinkedTrackFactory;
		}

		public async Task SaveSpotifyLinkedTracks(List<SpotifyLinkedTrack> linkedTracks)
		{
			await _spotifyLinkedTrackFactory.SaveSpotifyLinkedTracksAsync(linkedTracks);
		}


		public async Task<List<SpotifyLinkedTrack>> GetSpotifyLinkedTracksAsync()
		{
			return await _spotifyLinkedTrackFactory.GetSpotifyLinkedTracksAsync();
		}

		/// <summary>
		/// Forwards the region and URI list unchanged; the factory queries the URIs in batches of
		/// 100 and concatenates the results.
		/// </summary>
		public async Task<List<SpotifyLinkedTrack>> GetSpotifyLinkedTracksAsync(string region, List<string> trackUris)
		{
			return await _spotifyLinkedTrackFactory.GetSpotifyLinkedTracksAsync(region, trackUris);
		}
	}
}
