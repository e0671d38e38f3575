/*
 * Mirrors a source playlist into an existing Spotify playlist, so the target ends up holding each
 * source track once, in source order. CopyToPlaylistAsync loads the target and its tracks and
 * passes them to UpdatePlaylistTracksWithRange. It then rewrites the title unless the setting
 * keeps the current one. The track update runs in a fixed order: delete extra copies and local
 * files by position, delete unwanted tracks by URI, add missing tracks, refetch, then reorder by
 * moving runs of tracks that are already adjacent. A snapshot id is passed through every write,
 * and one PlaylistSynchronizationResult collects what changed.
 */
using MoreLinq;
using NLog;
using Sony.Norraro.Contracts.Abstractions;
using Sony.Norraro.Contracts.Entities;
using Sony.Norraro.DistributedCaching;
using Sony.Norraro.PlaylistSynchronization.Data;
using Sony.Norraro.SpotifyWebAPI;
using Sony.Norraro.SpotifyWebAPI.Model;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Sony.Norraro.PlaylistSynchronization.Synchronizer
{
    public class SpotifySynchronizer : ISynchronizer
    {
        private readonly SpotifyWebApi _spotifyWebApi;
        private readonly IServiceAccountManager _serviceAccountManager;
        private readonly Logger _logger;
        /// <summary>
        /// When true, the Spotify write calls are skipped, but the result flags and counters are
        /// still set and the local reorder still runs.
        /// </summary>
        private readonly bool _safeMode;

        public SpotifySynchronizer(
            SpotifyWebApi spotifyWebApi,
            IServiceAccountManager serviceAccountManager)
        {
            _spotifyWebApi = spotifyWebApi;
            _serviceAccountManager = serviceAccountManager;
            _logger = LogManager.GetLogger("PlaylistSynchronization");
        }

        /// <summary>
        /// Throws PlaylistSynchronizationException when the target id resolves to no playlist;
        /// otherwise returns the result filled in by the track update.
        /// </summary>
        public async Task<PlaylistSynchronizationResult> CopyToPlaylistAsync(
            GenericPlaylist genericPlaylist,
            Data.PlaylistSynchronization playlistSynchronization,
            ServiceAccount serviceAccount)
        {
            var result = new PlaylistSynchronizationResult();

            var playlistUri = new SpotifyLink(playlistSynchronization.ToPlaylistId, false);

            _logger.Debug("Begin copy from Spotify playlist {0} to spotify {1}", genericPlaylist.Name, playlistSynchronization.ToPlaylistId);

            var toSpotifyPlaylist = await _spotifyWebApi.GetPlaylistByIdAsync(playlistUri.ExtractPlaylistID());
            if (toSpotifyPlaylist == null)
            {
                throw new PlaylistSynchronizationException($"Could not find playlist with id {playlistSynchronization.ToPlaylistId}");
            }

            var currentTracks = await _spotifyWebApi.GetAllPlaylistTracksByIdAsync(playlistUri.ExtractPlaylistID());
            // Entries with a null track are dropped so that the helpers can read t.track.uri
            // without checks.
            currentTracks = currentTracks.Where(t => t.track != null).ToArray();

            // Writes go through this authenticated session, while the two reads above use
            // _spotifyWebApi directly.
            var spotifyAuth = _spotifyWebApi.GetAuthenticatedSession(serviceAccount, _serviceAccountManager);
            await UpdatePlaylistTracksWithRange(toSpotifyPlaylist, currentTracks, genericPlaylist, serviceAccount, spotifyAuth, result);

            if (playlistSynchronization.TitleCopyMode != FieldCopyMode.KeepCurrentTarget)
            {
                await UpdatePlaylistTitle(toSpotifyPlaylist, playlistSynchronization, genericPlaylist, spotifyAuth, serviceAccount);
            }

            // Counts source tracks including repeated URIs, e.g. source [A, A, B] reports 3 even
            // though the target ends with two tracks.
            result.SyncedTrackCount = genericPlaylist.Tracks.Count;

            return result;
        }

        private async Task UpdatePlaylistTitle(PlaylistResponse toSpotifyPlaylist, Data.PlaylistSynchronization playlistSynchronization, GenericPlaylist genericPlaylist, AuthenticatedSpotifyWebApi spotifyAuth, ServiceAccount serviceAccount)
        {
            string newTitle = string.Empty;
            if (playlistSynchronization.TitleCopyMode == FieldCopyMode.CopySource)
            {
                _logger.Debug("Updating title to " + genericPlaylist.Name + " from source");
                newTitle = genericPlaylist.Name;
            }
            else if (playlistSynchronization.TitleCopyMode == FieldCopyMode.UseSetting)
            {
                _logger.Debug("Updating title to " + playlistSynchronization.Title + " according to setting");
                newTitle = playlistSynchronization.Title;
            }

            // Passes the fetched playlist's public flag back unchanged, so only the name is meant
            // to change.
            await spotifyAuth.SetPlaylistDetails(serviceAccount.UserIdentifier, toSpotifyPlaylist.id, newTitle, toSpotifyPlaylist.@public);
        }

        private async Task UpdatePlaylistTracksWithRange(PlaylistResponse targetPlaylist, IEnumerable<PlaylistTrackItem> allPlaylistTrackItems, GenericPlaylist sourcePlaylist, ServiceAccount serviceAccount, AuthenticatedSpotifyWebApi spotifyApi, PlaylistSynchronizationResult result)
        {
            int sourcePlaylistCount = sourcePlaylist.Tracks.Count;
            // DistinctBy keeps the first occurrence of each URI, and every desired position below
            // is an index into this deduplicated list.
            var sourceTracks = sourcePlaylist.Tracks.DistinctBy(t => t.SpotifyUri).ToList();

            _logger.Debug("In source playlist there are {0} tracks and {1} unique tracks", sourcePlaylistCount, sourceTracks.Count);

            // In case compliance is broken: https://developer.spotify.com/documentation/web-api/reference/playlists/remove-tracks-playlist/

            // Duplicates need to be deleted individually because targeting the position is the only way to not mix up later tracks.
            var trackDuplicatesToRemove = GetTrackDuplicatesToRemove(allPlaylistTrackItems, sourceTracks);
            _logger.Debug("In target playlist there are {0} duplicates which need to be removed individually: {1}", trackDuplicatesToRemove.Count, string.Join(",", trackDuplicatesToRemove.Select(t => t.uri)));

            var trackUrisToRemove = GetTracksToRemove(allPlaylistTrackItems, sourceTracks, trackDuplicatesToRemove);
            _logger.Debug("In target playlist there are {0} tracks which need to be removed: {1}", trackUrisToRemove.Count, string.Join(",", trackUrisToRemove.Select(t => t)));

            var trackUrisToAdd = GetTracksToAdd(allPlaylistTrackItems, sourceTracks);
            _logger.Debug("There are {0} tracks that need to be added: {1}", trackUrisToAdd.Count(), string.Join(",", trackUrisToAdd.Select(t => t)));

            // Each write takes the current snapshot and returns a new one, so every change is
            // applied to the version the previous change produced.
            string snapshot = targetPlaylist.snapshot_id;

            var localTracksToRemove = GetLocalTracksToRemove(allPlaylistTrackItems);
            _logger.Debug("In target playlist there are {0} local tracks which need to be removed", localTracksToRemove.Count());

            if (trackDuplicatesToRemove.Any() || localTracksToRemove.Any())
            {
                _logger.Debug("Deleting local tracks.");
                _logger.Debug("Deleting track duplicates.");
                // Union merges the two position lists and drops a repeated index. These positions
                // index the list as first fetched, so they are all sent in one call against the
                // original snapshot, before any other change shifts them.
                var duplicatesToRemove = trackDuplicatesToRemove.SelectMany(t => t.positions).Union(localTracksToRemove).ToList();

                if (!_safeMode)
                {
                    snapshot = await spotifyApi.DeleteAllPlaylistTracksInPositionAsync(serviceAccount.UserIdentifier, targetPlaylist.id, duplicatesToRemove, snapshot);
                }

                result.MadeChange = true;
                // Counts URIs that had extra copies, not positions removed, and local tracks are
                // not counted.
                result.DeletedDuplicates = trackDuplicatesToRemove.Count;
            }

            if (trackUrisToRemove.Any())
            {
                _logger.Debug("Deleting tracks.");
                if (!_safeMode)
                {
                    // Runs after the position-based deletion, using the snapshot it returned.
                    snapshot = await spotifyApi.DeleteMultiplePlaylistTracksAsync(serviceAccount.UserIdentifier, targetPlaylist.id, trackUrisToRemove, snapshot);
                }

                result.MadeChange = true;
                result.DeletedTracks = trackUrisToRemove.Count;
            }

            if (trackUrisToAdd.Any())
            {
                _logger.Debug("Adding tracks.");
                if (!_safeMode)
                {
                    var trackChangeResponses = await spotifyApi.AddAllTrackAsync(serviceAccount.UserIdentifier, targetPlaylist.id, trackUrisToAdd);
                    // The snapshot of the last add response becomes the current one.
                    snapshot = trackChangeResponses.Last().snapshot_id;
                }

                result.MadeChange = true;
                result.AddedTracks = trackUrisToAdd.Count();
            }

            _logger.Debug("Getting all current tracks after modifying.");
            // Refetching makes the reorder work from the real order after the adds and deletes;
            // null tracks are dropped again.
            allPlaylistTrackItems = await spotifyApi.GetAllPlaylistTracksByIdAsync(targetPlaylist.id);
            allPlaylistTrackItems = allPlaylistTrackItems.Where(t => t.track != null).ToList();

            var reorderedList = new List<PlaylistTrackItem>();
            reorderedList.AddRange(allPlaylistTrackItems);

            // Highest source index already placed as part of an earlier run; source tracks at or
            // below it are skipped.
            int lastTrackInMovedRangeIndex = -1;
            foreach (var track in sourceTracks)
            {
                // Because sourceTracks is distinct, this finds the track itself, so
                // desiredPosition is its index in the loop.
                var matchingTrack = sourceTracks.Single(t => t.SpotifyUri == track.SpotifyUri);
                var desiredPosition = sourceTracks.IndexOf(matchingTrack);
                if (desiredPosition <= lastTrackInMovedRangeIndex)
                {
                    // Already moved with the last range. Skipping.
                    continue;
                }

                // Single throws if the refetched target lacks this URI or holds it more than once,
                // for example when the writes above were skipped.
                var existingTrack = reorderedList.Single(t => t.track.uri == track.SpotifyUri);
                var existingPosition = reorderedList.IndexOf(existingTrack);

                // Optimize compliance rate here: Find range of tracks to move and move them in bulk using the range_length field.
                var followingSourceIndex = desiredPosition;
                var followingExistingIndex = existingPosition;
                var range = 0;
                bool hasNext;

                // Grows the run while the next source track equals the next target track. Example:
                // source [A, B, C, D] and target [C, D, A, B]; for A the run takes B at target
                // index 3 and stops at index 4, so range is 2 and lastTrackInMovedRangeIndex is 1.
                do
                {
                    range++;
                    followingSourceIndex++;
                    followingExistingIndex++;

                    var nextSourceTrack = sourceTracks.Count > followingSourceIndex ? sourceTracks[followingSourceIndex] : null;
                    var nextExistingTrack = reorderedList.Count > followingExistingIndex ? reorderedList[followingExistingIndex] : null;

                    hasNext = nextSourceTrack != null && nextExistingTrack != null && nextSourceTrack.SpotifyUri == nextExistingTrack.track.uri;
                    if (hasNext)
                    {
                        lastTrackInMovedRangeIndex = followingSourceIndex;
                    }
                } while (hasNext);

                var rangeStart = existingPosition;
                var rangeLength = range;
                var insertBefore = desiredPosition;
                // If the run already sits at its place, no call is made, but
                // lastTrackInMovedRangeIndex has still advanced, so its later tracks are skipped.
                if (existingPosition != desiredPosition)
                {
                    if (rangeLength == 1)
                    {
                        _logger.Debug("Moving track {0} from {1} to {2}", track.SpotifyUri, existingPosition, desiredPosition);
                    }
                    else
                    {
                        _logger.Debug("Moving track {0} and the following {1} tracks from {2} to {3}", track.SpotifyUri, rangeLength, existingPosition, desiredPosition);
                    }

                    var rangeStartModified = rangeStart;
                    var insertBeforeModified = insertBefore;

                    // Every earlier source position already holds its track, so existingPosition
                    // is never before desiredPosition and each block moves forward. After the
                    // first 100 move from rangeStart to insertBefore, the rest sit at rangeStart +
                    // 100 and belong at insertBefore + 100, so both indices advance by the chunk
                    // size.
                    foreach (var batch in Enumerable.Range(0, rangeLength).Batch(100))
                    {
                        var moveCount = batch.Count();

                        if (!_safeMode)
                        {
                            snapshot = (await spotifyApi.OrderPlaylistTracksAsync(serviceAccount.UserIdentifier, targetPlaylist.id, rangeStartModified, moveCount, insertBeforeModified, snapshot)).snapshot_id;
                        }

                        rangeStartModified += moveCount;
                        insertBeforeModified += moveCount;
                    }
                    // Mirrors the remote move locally, so the next iteration computes positions
                    // against the playlist as it now stands.
                    reorderedList = this.Move(reorderedList, existingPosition, desiredPosition, rangeLength);
                    result.MadeChange = true;
                }
            }

            _logger.Info("Done with playlist sync for {0}", targetPlaylist.uri);
        }

        /// <summary>
        /// For each source URI that occurs more than once in the target, returns the target indices
        /// of every copy except the oldest. Example: target [A, B, A], where index 0 was added
        /// first, gives A with positions [2].
        /// </summary>
        private List<TrackInPosition> GetTrackDuplicatesToRemove(IEnumerable<PlaylistTrackItem> allPlaylistTrackItems, IEnumerable<GenericTrack> sourcePlaylistTracks)
        {
            var result = new List<TrackInPosition>();
            var allPlTrackItems = allPlaylistTrackItems != null ? allPlaylistTrackItems.ToList() : new List<PlaylistTrackItem>();
            var trackLookup = Enumerable.ToHashSet(sourcePlaylistTracks.Select(t => t.SpotifyUri));

            // Only URIs that are in the source are handled here; copies of other URIs fall under
            // the URI-based removal.
            foreach (var g in allPlTrackItems.Where(t => trackLookup.Contains(t.track.uri)).GroupBy(c => c.track.uri).Where(c => c.Count() > 1))
            {
                // Ordering by added_at and skipping one keeps the earliest-added copy.
                var positions = g.OrderBy(r => r.added_at).Skip(1).Select(t => allPlTrackItems.IndexOf(t)).ToArray();
                result.Add(new TrackInPosition
                {
                    uri = g.Key,
                    positions = positions
                });
            }

            return result;
        }

        private IEnumerable<int> GetLocalTracksToRemove(IEnumerable<PlaylistTrackItem> allTracksItem)
        {
            var allPlTrackItems = allTracksItem != null ? allTracksItem.ToList() : new List<PlaylistTrackItem>();
            // Returns the index of every local item within the list as given.
            return allPlTrackItems.Where(item => item.is_local).Select(t => allPlTrackItems.IndexOf(t)).ToArray();
        }

        private static IEnumerable<string> GetTracksToAdd(IEnumerable<PlaylistTrackItem> currentTracks, IEnumerable<GenericTrack> sourcePlaylistTracks)
        {
            // Except yields each URI once, in source order, leaving out every URI already anywhere
            // in the target.
            return sourcePlaylistTracks.Select(t => t.SpotifyUri).Except(currentTracks.Select(ti => ti.track.uri)).ToArray();
        }

        private static List<string> GetTracksToRemove(IEnumerable<PlaylistTrackItem> currentTracks, IEnumerable<GenericTrack> sourcePlaylistTracks, IEnumerable<TrackInPosition> trackDuplicatesToRemove)
        {
            // Local items are left out because they are removed by position instead.
            return currentTracks
                .Where(item => !item.is_local)
                .Select(t => t.track.uri)
                .Except(sourcePlaylistTracks.Select(ti => ti.SpotifyUri))
                .Except(trackDuplicatesToRemove.Select(t => t.uri))
                .ToList();
        }

        /// <summary>
        /// Removes range items at oldIndex and reinserts them at newIndex, counted after the
        /// removal. Example: [C, D, A, B] with oldIndex 2, newIndex 0 and range 2 becomes [A, B, C,
        /// D].
        /// </summary>
        private List<T> Move<T>(List<T> list, int oldIndex, int newIndex, int range)
        {
            var itemsToMove = list.GetRange(oldIndex, range);
            list.RemoveRange(oldIndex, range);
            list.InsertRange(newIndex, itemsToMove);
            return list;
        }
    }
}
