/*
 * Keeps playlist synchronization records and their insert-media items in the database through the
 * shared PetaPoco repository, and runs a sync. A run loads the source playlist from Spotify and
 * turns it into a GenericPlaylist. It then hands that playlist to the synchronizer for the target
 * account's music service, writes the result columns back to the record and appends a row to the
 * sync log table. Insert media live in their own table keyed by PlaylistSynchronizationId, and
 * every read path here (by id, by target playlist id, or the full list) fills the record's
 * InsertMedia from that table. ExecutePlaylistSyncAsync catches failures inside its main block and
 * records them as Error = true plus log text instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Threading.Tasks;
using MySql.Data.MySqlClient;
using NLog;
using PetaPoco;
using PetaPoco.Business;
using Sony.Norraro.Contracts.Abstractions;
using Sony.Norraro.Contracts.Definitions;
using Sony.Norraro.Contracts.Entities;
using Sony.Norraro.Database;
using Sony.Norraro.ErrorLogging;
using Sony.Norraro.PlaylistSynchronization.Data;
using Sony.Norraro.PlaylistSynchronization.Synchronizer;
using Sony.Norraro.SpotifyImages;
using Sony.Norraro.SpotifyWebAPI;
using Sony.Norraro.Utility.Extensions;

namespace Sony.Norraro.PlaylistSynchronization
{
	public class PlaylistSynchronizationManager
	{
		private readonly SpotifyWebApi _spotifyWebApi;
		private readonly SpotifySynchronizer _spotifySynchronizer;
		private readonly DeezerSynchronizer _deezerSynchronizer;
		private readonly YoutubeSynchronizer _youtubeSynchronizer;
		private readonly ServiceAccountManager _serviceAccountManager;
		/// <summary>
		/// Used only to store the source playlist's image during GetGenericPlaylist; the stored
		/// value becomes SourceImage.
		/// </summary>
		private readonly SpotifyImageDownloader _spotifyImageHandler;
		private readonly SoundCloudSynchronizer _soundCloudSynchronizer;
		private Logger _logger;


		public PlaylistSynchronizationManager(SpotifyWebApi spotifyWebApi,
			SpotifySynchronizer spotifySynchronizer,
			DeezerSynchronizer deezerSynchronizer,
			YoutubeSynchronizer youtubeSynchronizer,
			ServiceAccountManager serviceAccountManager, 
			SpotifyImageDownloader spotifyImageHandler, 
			SoundCloudSynchronizer soundCloudSynchronizer)
		{
			_spotifyWebApi = spotifyWebApi;
			_spotifySynchronizer = spotifySynchronizer;
			_deezerSynchronizer = deezerSynchronizer;
			_youtubeSynchronizer = youtubeSynchronizer;
			_serviceAccountManager = serviceAccountManager;
			_spotifyImageHandler = spotifyImageHandler;
			_soundCloudSynchronizer = soundCloudSynchronizer;
			_logger = LogManager.GetLogger("PlaylistSynchronization");

		}

		
		
		/// <summary>
		/// Inserts the record, then saves the caller's InsertMedia under the new Id and returns a
		/// fresh copy read back from the database, not the object passed in.
		/// </summary>
		public PlaylistSynchronization.Data.PlaylistSynchronization AddPlaylistSynchronization(PlaylistSynchronization.Data.PlaylistSynchronization playlistSynchronization)
		{
			PetaPocoRepository.Instance.Insert(playlistSynchronization);
			// Relies on Insert having filled playlistSynchronization.Id with the new key; the
			// reloaded copy's InsertMedia is still empty or stale at this point, because the media
			// rows are written only on the next step.
			var playlistSync = GetPlaylistSynchronization(playlistSynchronization.Id);

			// make sure media to insert gets the playlistsync id and gets saved
			SetInsertMedia(playlistSynchronization.InsertMedia, playlistSync);
			// Re-read after saving so the returned list holds the stored rows in InsertPosition
			// order.
			playlistSync.InsertMedia = GetInsertMedia(playlistSync);

			return playlistSync;
		}

		/// <summary>
		/// Writes only the columns a sync run produces, so configuration columns such as Title,
		/// Active, ToPlaylistId and the copy modes are left as they are in the database.
		/// </summary>
		private void UpdatePlaylistSynchronizationResult(PlaylistSynchronization.Data.PlaylistSynchronization playlistSynchronization)
		{
			PetaPocoRepository.Instance.Update(playlistSynchronization, new List<string> { "SourceTitle", "SourceImage", "SourceTrackCount", "SynchronizedTrackCount", "Description", "LastUpdated", "Error" });
		}

		/// <summary>
		/// Updates only configuration columns and leaves result columns such as SourceTitle,
		/// counts, LastUpdated and Error to sync runs; it throws when no row with this Id exists.
		/// </summary>
		public void UpdatePlaylistSynchronization(PlaylistSynchronization.Data.PlaylistSynchronization playlistSynchronization)
		{
			if (GetPlaylistSynchronization(playlistSynchronization.Id) == null)
			{
				throw new PlaylistSynchronizationException("Playlist not saved, can't update");
			}
			PetaPocoRepository.Instance.Update(playlistSynchronization, new List<string> { "FromPlaylistId", "ToPlaylistId", "ToServiceAccountId", "Title", "Description", "Active", "TitleCopyMode", "DescriptionCopyMode" });
			
			// Replaces all stored insert media for this sync, so a null or empty InsertMedia list
			// deletes every existing item.
			SetInsertMedia(playlistSynchronization.InsertMedia, playlistSynchronization);
		}

		public PlaylistSynchronization.Data.PlaylistSynchronization GetPlaylistSynchronization(int playlistSynchronizationId)
		{
			var playlistSync = PetaPocoRepository.Instance.SingleOrDefault<PlaylistSynchronization.Data.PlaylistSynchronization>(playlistSynchronizationId);
			if (playlistSync != null)
				playlistSync.InsertMedia = GetInsertMedia(playlistSync);
			return playlistSync;
		}

		/// <summary>
		/// Loads every row and filters in memory; both filters can apply together, for example
		/// onlyActive = true with an application keeps only active rows of that application.
		/// </summary>
		public List<PlaylistSynchronization.Data.PlaylistSynchronization> GetPlaylistSynchronizations(Application application = null, bool onlyActive = false)
		{
			var playlistSynchronizations = PetaPocoRepository.Instance.Fetch<PlaylistSynchronization.Data.PlaylistSynchronization>();
			if (onlyActive)
				playlistSynchronizations = playlistSynchronizations.Where(s => s.Active).ToList();
			if (application != null)
				playlistSynchronizations = playlistSynchronizations.Where(s => s.ApplicationId == application.ID).ToList();

			// Attaches media with one query for all insert media instead of one query per sync.
			playlistSynchronizations = ConnectInsertMediaToSyncList(playlistSynchronizations);

			return playlistSynchronizations;

		}

		/// <summary>
		/// Looks a sync up by its target playlist; if several rows share the id, the first row the
		/// query returns wins, and null comes back when none match.
		/// </summary>
		public PlaylistSynchronization.Data.PlaylistSynchronization GetPlaylistSynchronization(string toPlaylistId)
		{
			var playlistSync = PetaPocoRepository.Instance.Fetch<PlaylistSynchronization.Data.PlaylistSynchronization>(new Sql("WHERE ToPlaylistId = @0", toPlaylistId)).FirstOrDefault();
			if (playlistSync != null)
				playlistSync.InsertMedia = GetInsertMedia(playlistSync);
			return playlistSync;

		}

		public void DeletePlaylistSynchronization(PlaylistSynchronization.Data.PlaylistSynchronization playlistSynchronization)
		{
			// Media rows go first so that no insert media is left pointing at a deleted sync.
			DeleteInsertMedia(playlistSynchronization);
			PetaPocoRepository.Instance.Delete<PlaylistSynchronization.Data.PlaylistSynchronization>(playlistSynchronization);
		}

		/// <summary>
		/// Validates the target account, builds the generic source playlist, dispatches to the
		/// synchronizer for toAccount.MusicServiceId, then always persists the result columns and
		/// writes a log row. Errors inside the try block are returned in ErrorText, but failures
		/// while saving or logging propagate to the caller.
		/// </summary>
		public async Task<PlaylistSynchronizationResult> ExecutePlaylistSyncAsync(PlaylistSynchronization.Data.PlaylistSynchronization playlistSynchronization, 
			ServiceAccount toAccount, 
			bool triggeredManually = false)
		{
			_logger.Debug("Getting generic playlist");

			// Created before the try so the failure path still has an object carrying
			// TriggeredManually and ErrorText into the log.
			PlaylistSynchronizationResult result = new PlaylistSynchronizationResult();
			result.TriggeredManually = triggeredManually;

			try
			{
				if (toAccount == null)
				{
					throw new PlaylistSynchronizationException(string.Format("Could not find service account for playlistSync with id {0}", playlistSynchronization.Id));
				}


				// A sync may only write through an account that belongs to the same application.
				if (playlistSynchronization.ApplicationId != toAccount.ApplicationId)
				{
					throw new PlaylistSynchronizationException(string.Format("Service account application ({0}) does not match application id of synchronization ({1}).", toAccount.ApplicationId, playlistSynchronization.ApplicationId));
				}
				

				// get generic playlist
				GenericPlaylist sourcePlaylist = await GetGenericPlaylist(playlistSynchronization);
				_logger.Debug("Got generic playlist: {0}", sourcePlaylist.Name);
				// set source playlist info
				playlistSynchronization.SourceTitle = sourcePlaylist.Name;
				playlistSynchronization.SourceImage = sourcePlaylist.Image;
				playlistSynchronization.SourceTrackCount = sourcePlaylist.Tracks.Count;
				// This count survives into the log only when a synchronizer throws, because result
				// is replaced as soon as CopyToPlaylistAsync returns.
				result.SourceTrackCount = sourcePlaylist.Tracks.Count;

				
				// Any MusicServiceId outside 1 to 4 reaches the final else and throws, and the
				// catch below records that as an error.
				if (toAccount.MusicServiceId == 2)
				{
					// deezer
					result = await _deezerSynchronizer.CopyToPlaylistAsync(sourcePlaylist, playlistSynchronization, toAccount);
				}
				else if (toAccount.MusicServiceId == 3)
				{
					// youtube
					result = await _youtubeSynchronizer.CopyToPlaylistAsync(sourcePlaylist, playlistSynchronization, toAccount);
				}
				else if (toAccount.MusicServiceId == 1)
				{
					// spotify
					result = await _spotifySynchronizer.CopyToPlaylistAsync(sourcePlaylist, playlistSynchronization, toAccount);
				}
				else if (toAccount.MusicServiceId == 4)
				{
					// soundcloud
					result = await _soundCloudSynchronizer.CopyToPlaylistAsync(sourcePlaylist, playlistSynchronization, toAccount);
				}
				else
				{
					throw new PlaylistSynchronizationException(string.Format("Playlist sync with id {0} has service account with music service {1} which is not supported", playlistSynchronization.Id, toAccount.MusicServiceId));
				}

				// Set again because the synchronizer's returned result replaced the one that held
				// the flag.
				result.TriggeredManually = triggeredManually;

				playlistSynchronization.SynchronizedTrackCount = result.SyncedTrackCount;

				// LastUpdated and Error = false are set only on success; on failure LastUpdated
				// keeps its old value, while source fields assigned before the failure are still
				// saved.
				playlistSynchronization.LastUpdated = DateTime.UtcNow;
				playlistSynchronization.Error = false;
			}
			catch (Exception e)
			{
				// SynchronizedTrackCount keeps its previous value on failure; only the Error flag
				// and the message change.
				_logger.Error(e);
				ErrorLoggingManager.Instance.LogError(e);
				playlistSynchronization.Error = true;
				result.ErrorText = e.Message;
			}

			// Runs on both success and failure so the Error flag and source fields are stored
			// either way.
			UpdatePlaylistSynchronizationResult(playlistSynchronization);

			await AddSyncLog(playlistSynchronization, result);

			return result;
		}

		/// <summary>
		/// Treats FromPlaylistId as a Spotify link, loads the playlist and all its tracks, stores
		/// its image and maps the tracks to GenericTrack; throws when the playlist can't be loaded.
		/// </summary>
		private async Task<GenericPlaylist> GetGenericPlaylist(PlaylistSynchronization.Data.PlaylistSynchronization playlistSynchronization)
		{
			// spotify playlist
			SpotifyLink fromSpotifyLink = new SpotifyLink(playlistSynchronization.FromPlaylistId, false);
			var spotifyPlaylist = await _spotifyWebApi.GetPlaylistByIdAsync(fromSpotifyLink.ExtractPlaylistID(), null, null);

			if (spotifyPlaylist == null)
			{
				throw new PlaylistSynchronizationException("Source playlist could not be loaded from Spotify.");
			}
			

			// spotify tracks
			var tracks = await _spotifyWebApi.GetAllPlaylistTracksByIdAsync(fromSpotifyLink.ExtractPlaylistID(), null, null);
			// Drops null entries and entries without a track, because the mapping below
			// dereferences t.track.
			tracks = tracks.Where(t => t?.track != null).ToList();
			

			// source playlist image
			var image = await _spotifyImageHandler.StoreLargestPlaylistImageAsync(spotifyPlaylist.id, spotifyPlaylist.images?.FirstOrDefault()?.url);

			// generic playlist
			GenericPlaylist result = new GenericPlaylist()
			{
				Name = spotifyPlaylist.name,
				Description = spotifyPlaylist.description,
				Image = image,
				Tracks = tracks.Where(item => !item.is_local).Select(t => new GenericTrack
				{
					Artists = t.track.artists.Select(a => a.name).ToList(),
					ISRC = t.track.external_ids.isrc,
					Name = t.track.name,
					SpotifyUri = t.track.uri
				}).ToList(),
				User = fromSpotifyLink.ExtractSpotifyPlaylistUserName()
			};
			return result;
		}

		/// <summary>
		/// Appends one parameterized row per run to the log table with the result's counts, error
		/// text and trigger flag; no Time value is sent from here.
		/// </summary>
		public async Task AddSyncLog(PlaylistSynchronization.Data.PlaylistSynchronization playlistSync, PlaylistSynchronizationResult result)
		{
			using (MySqlConnection conn = await DatabaseHandler.GetOpenConnectionAsync())
			{
				MySqlCommand cmd = new MySqlCommand("INSERT INTO tblPlaylistSynchronizationLog " + 
													"(PlaylistSynchronizationId, MadeChanges, AddedTracks, DeletedTracks, DeletedDuplicates, SourceTracks, TargetTrackCount, ErrorMessage, TriggeredManually) " +
													"VALUES (@syncId, @changes, @addedTracks, @deletedTracks, @deletedDuplicates, @sourceTracks, @targetTrackCount, @errorMessage, @triggeredManually)", conn);
				cmd.Parameters.AddWithValue("@syncId", playlistSync.Id);
				cmd.Parameters.AddWithValue("@changes", result.MadeChange);
				cmd.Parameters.AddWithValue("@addedTracks", result.AddedTracks);
				cmd.Parameters.AddWithValue("@deletedTracks", result.DeletedTracks);
				cmd.Parameters.AddWithValue("@deletedDuplicates", result.DeletedDuplicates);
				cmd.Parameters.AddWithValue("@sourceTracks", result.SourceTrackCount);
				cmd.Parameters.AddWithValue("@targetTrackCount", result.SyncedTrackCount);
				cmd.Parameters.AddWithValue("@errorMessage", result.ErrorText);
				cmd.Parameters.AddWithValue("@triggeredManually", result.TriggeredManually);
				
				await cmd.ExecuteNonQueryAsync();
			}
		}

		/// <summary>
		/// Returns every log row for the sync, newest first, mapped back into result objects; Time
		/// is read through GetDateTimeOrDefault.
		/// </summary>
		public async Task<List<PlaylistSynchronizationResult>> GetSyncLogAsync(PlaylistSynchronization.Data.PlaylistSynchronization playlistSync)
		{
			List<PlaylistSynchronizationResult> results = new List<PlaylistSynchronizationResult>();
			using (MySqlConnection conn = await DatabaseHandler.GetOpenConnectionAsync())
			{
				MySqlCommand cmd = new MySqlCommand("SELECT Time, MadeChanges, AddedTracks, DeletedTracks, DeletedDuplicates, SourceTracks, TargetTrackCount, ErrorMessage, TriggeredManually FROM tblPlaylistSynchronizationLog WHERE PlaylistSynchronizationId=@syncId ORDER BY Time DESC", conn);
				cmd.Parameters.AddWithValue("@syncId", playlistSync.Id);

				var reader = await cmd.ExecuteReaderAsync();
				while (await reader.ReadAsync())
				{
					results.Add(new PlaylistSynchronizationResult
					{
						Time = reader.GetDateTimeOrDefault("Time"),
						MadeChange = reader.GetBoolean("MadeChanges"),
						AddedTracks = reader.GetInt32("AddedTracks"),
						DeletedTracks = reader.GetInt32("DeletedTracks"),
						DeletedDuplicates = reader.GetInt32("DeletedDuplicates"),
						SourceTrackCount = reader.GetInt32("SourceTracks"),
						SyncedTrackCount = reader.GetInt32("TargetTrackCount"),
						ErrorText = reader.GetString("ErrorMessage"),
						TriggeredManually = reader.GetBoolean("TriggeredManually")
					});
				}
				reader.Close();
			}
			return results;
		}


		#region InsertMedia


		/// <summary>
		/// Links insert media items to playlist syncs
		/// </summary>
		/// <param name="playlistSynchronizations">List of playlist syncs</param>
		/// <returns></returns>
		private List<PlaylistSynchronization.Data.PlaylistSynchronization> ConnectInsertMediaToSyncList(List<PlaylistSynchronization.Data.PlaylistSynchronization> playlistSynchronizations)
		{
			var mediaItems = GetAllInsertMedia();
			// Matches in memory; since GetAllInsertMedia is already sorted by InsertPosition and
			// Where keeps order, each sync's list stays sorted.
			playlistSynchronizations.ForEach(p => p.InsertMedia = mediaItems.Where(m => m.PlaylistSynchronizationId == p.Id).ToList());
			return playlistSynchronizations;
		}

		public List<InsertMedia> GetInsertMedia(PlaylistSynchronization.Data.PlaylistSynchronization playlistSync)
		{
			return PetaPocoRepository.Instance.Fetch<InsertMedia>(new Sql("WHERE PlaylistSynchronizationId = @0", playlistSync.Id)).OrderBy(m => m.InsertPosition).ToList();
		}

		public List<InsertMedia> GetAllInsertMedia()
		{
			return PetaPocoRepository.Instance.Fetch<InsertMedia>().OrderBy(m => m.InsertPosition).ToList();
		}

		/// <summary>
		/// Deletes every stored item for the sync and then inserts each given item one by one. Each
		/// item is stamped with the sync's Id first, so the caller's objects are changed; a null or
		/// empty list leaves the sync with no media.
		/// </summary>
		public void SetInsertMedia(List<InsertMedia> mediaToInsert, PlaylistSynchronization.Data.PlaylistSynchronization playlistSync)
		{
			PetaPocoRepository.Instance.Delete<InsertMedia>(new Sql("WHERE PlaylistSynchronizationId = @0", playlistSync.Id));
			if (mediaToInsert == null || !mediaToInsert.Any())
				return;
			foreach (var media in mediaToInsert)
			{
				media.PlaylistSynchronizationId = playlistSync.Id;
				PetaPocoRepository.Instance.Insert(media);
			}
		}

		public void DeleteInsertMedia(PlaylistSynchronization.Data.PlaylistSynchronization playlistSync)
		{
			PetaPocoRepository.Instance.Delete<InsertMedia>(new Sql("WHERE PlaylistSynchronizationId = @0", playlistSync.Id));
		}
		#endregion
	}




	
}
