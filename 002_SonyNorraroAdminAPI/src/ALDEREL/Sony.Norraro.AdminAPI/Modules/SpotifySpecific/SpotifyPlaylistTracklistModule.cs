/*
 * Turns stored playlist track items into view models and adds live Spotify data and the Sony
 * release status for a region. Track and album ids are gathered once and fetched in bulk. The
 * results are keyed by id, so each row is filled by a dictionary lookup instead of a call per
 * track.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Nancy.ModelBinding;
using Nancy.Responses;
using Sony.Norraro.AdminAPI.Services;
using Sony.Norraro.AdminSearch.Spotify.Model.Api;
using Sony.Norraro.Contracts.Definitions;
using Sony.Norraro.Contracts.Entities;
using Sony.Norraro.Playlists.AppleMusic;
using Sony.Norraro.Playlists.Spotify.Model;
using Sony.Norraro.SpotifyWebAPI.Model;
using Sony.Norraro.Utility.Extensions;

namespace Sony.Norraro.AdminAPI.Modules.SpotifySpecific
{
	public partial class SpotifyPlaylistTracklistModule : BaseModule
	{

		#region Private Methods
		private async Task<List<TracklistViewModel>> GetSpotifyPlaylistTracks(IEnumerable<TracklistItem> trackList, string region)
		{
			var tracklist = trackList.Select(t => new TracklistViewModel
			{
				Artists = t.Artists,
				Position = t.Position,
				TrackUri = SpotifyLink.FromTrackId(t.TrackId).Uri,
				TrackName = t.TrackName,
				ArtistName = string.Join(", ", t.Artists.Select(a => a.Name)),
				ISRC = t.ISRC,
				AlbumUri = SpotifyLink.FromAlbumId(t.AlbumId).Uri,
				AlbumName = t.AlbumName,
				AlbumUpc = t.AlbumUpc,
				IsSony = t.IsSony,
				Popularity = t.Popularity,
				Added = t.Added,
				EarliestAdded = t.EarliestAdded,
				Danceability = t.Danceability,
				Energy = t.Energy,
				AudioKey = t.AudioKey,
				Loudness = t.Loudness,
				AudioMode = t.AudioMode,
				Speechiness = t.Speechiness,
				Acousticness = t.Acousticness,
				Instrumentalness = t.Instrumentalness,
				Liveness = t.Liveness,
				Valence = t.Valence,
				Tempo = t.Tempo
			})
			.ToList();

			// An empty input skips every remote call and returns an empty list.
			if (tracklist.Any())
			{
				// Nulls are dropped and duplicates removed so each id is requested once; for
				// example, ten tracks from two albums give two album ids.
				var trackIds = trackList.Select(t => t.TrackId).FilterNull().Distinct().ToList();
				var albumIds = trackList.Select(t => t.AlbumId).FilterNull().Distinct().ToList();
				var albumUpcs = trackList.Select(t => t.AlbumUpc).FilterNull().Distinct().ToList();

				var sonyReleaseDict = await _sonyMusicManager.GetSonyAlbumAsync(albumUpcs, MusicService.Spotify, region);

				var tracks = await _spotifyWebApi.GetAllTracksAsync(trackIds);
				var albums = await _spotifyWebApi.GetAllAlbumInfoAsync(albumIds);

				var trackDict = tracks
					.ToDictionary(k => k.id, v => v);

				var albumDict = albums
					.ToDictionary(k => k.id, v => v);

				foreach (var track in tracklist)
				{
					if (track.AlbumUri != null)
					{
						// The id is read back from the URI built above, so it lines up with the
						// ids used as albumDict keys.
						var albumId = new SpotifyLink(track.AlbumUri, false).ExtractAlbumID();
						track.AlbumReleaseDate = albumDict.GetValueOrDefault(albumId)?.release_date;
						// Takes the image with the smallest height. An album not in the
						// dictionary, or one without images, leaves the URL null.
						track.AlbumImageUrl = albumDict.GetValueOrDefault(albumId)?.images?.OrderBy(i => i.height).FirstOrDefault()?.url;
					}
					if (track.TrackUri != null)
					{
						var trackId = new SpotifyLink(track.TrackUri, false).ExtractTrackID();
						track.PreviewUrl = trackDict.GetValueOrDefault(trackId)?.preview_url;
					}

					// Replaces the IsSony value copied from the source item with the result of the
					// Sony release lookup for this track's album UPC.
					var sonyRelase = sonyReleaseDict.GetValueOrNull(track.AlbumUpc);
					track.IsSony = sonyRelase == SpotifyAnalyticsAccount.Sony;
					track.SonyRelease = sonyRelase;
				}
			}

			return tracklist;
		}

		#endregion
	}
}
