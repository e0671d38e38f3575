/*
 * Copies a generic playlist's tracks into an existing Deezer playlist named by its numeric id.
 * CopyToPlaylistAsync loads the target playlist and then fills each generic track's DeezerId from
 * its ISRC. It uses stored ISRC-to-track mappings first and falls back to a Deezer ISRC lookup,
 * saving each hit for later runs. UpdatePlaylistTracks then compares those ids with the target's
 * current tracks, deletes and adds in batches, and sends the full order. Title and description are
 * written last, and only when a copy mode asks for it. The mapping step must come first because
 * the comparison reads the DeezerId values it writes.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MoreLinq;
using NLog;
using Sony.Norraro.Contracts.Definitions;
using Sony.Norraro.Contracts.Entities;
using Sony.Norraro.DeezerAPI;
using Sony.Norraro.DeezerAPI.Model;
using Sony.Norraro.PlaylistSynchronization.Data;
using Sony.Norraro.Utility.Extensions;

namespace Sony.Norraro.PlaylistSynchronization.Synchronizer
{
    public class DeezerSynchronizer : ISynchronizer
    {
        private readonly DeezerApi _deezerApi;
        private readonly SynchronizationTrackManager _synchronizationTrackManager;
        private readonly Logger _logger;

        private const bool _SafeMode = false;

        /// <summary>
        /// Users whose playlists keep stored ISRC mappings of any age; FilterOldMappings checks
        /// GenericPlaylist.User against this list ignoring case.
        /// </summary>
        private readonly List<string> _bigStaticPlaylistUsers = new List<string>
        {
            "europa.kinderprogramm",
            "die_drei_fragezeichen"
        };

        public DeezerSynchronizer(DeezerApi deezerApi, SynchronizationTrackManager synchronizationTrackManager)
        {
            _deezerApi = deezerApi;
            _synchronizationTrackManager = synchronizationTrackManager;
            _logger = LogManager.GetLogger("PlaylistSynchronization");
        }

        public async Task<PlaylistSynchronizationResult> CopyToPlaylistAsync(GenericPlaylist genericPlaylist, Data.PlaylistSynchronization playlistSynchronization, ServiceAccount serviceAccount)
        {
            PlaylistSynchronizationResult result = new PlaylistSynchronizationResult();

            // long.Parse throws a FormatException for a non-numeric ToPlaylistId, so such a
            // setting fails before any API call is made.
            long deezerPlaylistId = long.Parse(playlistSynchronization.ToPlaylistId);

            _logger.Debug("DeezerSynchronizer for {0} to Deezer playlist: {1}", genericPlaylist.Name, playlistSynchronization.ToPlaylistId);
            var deezerPlaylist = await _deezerApi.GetPlaylistAsync(deezerPlaylistId, serviceAccount.AccessToken);

            // The lifted comparison is false both when the response is null and when its id is
            // zero or negative, so either case throws here.
            if (!(deezerPlaylist?.id > 0))
            {
                throw new PlaylistSynchronizationException("Could not find playlist with id " + playlistSynchronization.ToPlaylistId);
            }

            // Must run before UpdatePlaylistTracks, which builds the target track list from the
            // DeezerId values set here.
            await SetDeezerTrackIds(genericPlaylist, serviceAccount);

            await UpdatePlaylistTracks(deezerPlaylist, genericPlaylist, serviceAccount, result);

            // When both copy modes are None the info call is skipped entirely, so the target's
            // title and description are not touched.
            if (playlistSynchronization.TitleCopyMode != FieldCopyMode.None || playlistSynchronization.DescriptionCopyMode != FieldCopyMode.None)
            {
                await UpdatePlaylistInfo(genericPlaylist, deezerPlaylist, playlistSynchronization, serviceAccount);
            }

            return result;
        }

        private async Task UpdatePlaylistInfo(GenericPlaylist genericPlaylist, PlaylistResponse deezerPlaylist, Data.PlaylistSynchronization playlistSynchronization, ServiceAccount serviceAccount)
        {
            // Starting from the playlist's current values means a field whose mode is None, or any
            // mode other than UseSetting or CopySource, is sent back unchanged.
            string title = deezerPlaylist.title;
            string description = deezerPlaylist.description;
            long playlistId = deezerPlaylist.id;

            if (playlistSynchronization.TitleCopyMode != FieldCopyMode.None)
            {
                if (playlistSynchronization.TitleCopyMode == FieldCopyMode.UseSetting)
                {
                    title = playlistSynchronization.Title;
                }
                else if (playlistSynchronization.TitleCopyMode == FieldCopyMode.CopySource)
                {
                    title = genericPlaylist.Name;
                }
            }

            if (playlistSynchronization.DescriptionCopyMode != FieldCopyMode.None)
            {
                if (playlistSynchronization.DescriptionCopyMode == FieldCopyMode.UseSetting)
                {
                    description = playlistSynchronization.Description;
                }
                else if (playlistSynchronization.DescriptionCopyMode == FieldCopyMode.CopySource)
                {
                    description = genericPlaylist.Description;
                }
            }

            _logger.Debug($"Setting title to {title} and description to {description} for playlist with id {playlistId}");
            // The public and collaborative flags are passed back as fetched, so this update
            // changes only title and description.
            await _deezerApi.SetPlaylistInfoAsync(serviceAccount.AccessToken, playlistId, title, description, deezerPlaylist.@public, deezerPlaylist.collaborative);
        }

        private async Task SetDeezerTrackIds(GenericPlaylist genericPlaylist, ServiceAccount serviceAccount)
        {
            // Null or whitespace-only ISRCs are never looked up, either locally or on Deezer.
            var isrcs = genericPlaylist.Tracks.Select(t => t.ISRC).Where(p => !string.IsNullOrWhiteSpace(p)).ToList();

            ConcurrentDictionary<string, long> isrcTrackIdMapping = await GetDeezerTrackMappingAsync(genericPlaylist, isrcs, serviceAccount);

            foreach (GenericTrack track in genericPlaylist.Tracks)
            {
                string isrc = track.ISRC;
                // A track with no ISRC or no mapping keeps whatever DeezerId it already had; if
                // that is null, it drops out of the target list later.
                if (!string.IsNullOrEmpty(isrc) && isrcTrackIdMapping.ContainsKey(isrc))
                {
                    track.DeezerId = isrcTrackIdMapping[isrc];
                }
            }
        }

        private async Task< ConcurrentDictionary<string, long>> GetDeezerTrackMappingAsync(GenericPlaylist genericPlaylist, List<string> isrcs, ServiceAccount serviceAccount)
        {
            _logger.Debug("Checking local mappings");
            List<Data.SynchronizationTrack> localDeezerIds = _synchronizationTrackManager.GetSynchronizedTracks(isrcs, ServiceType.Deezer);
            // Age filtering happens before the dictionary is built, so a dropped mapping counts as
            // not mapped and goes to the Deezer lookup below.
            localDeezerIds = FilterOldMappings(genericPlaylist, localDeezerIds);

            // DistinctBy keeps the first row per ISRC, since ToDictionary would throw on a
            // repeated key. Stored track ids are strings and are parsed back to long.
            Dictionary<string, long> localIsrcTrackIds = localDeezerIds.DistinctBy(p => p.ISRC).ToDictionary(k => k.ISRC, v => long.Parse(v.TrackId), StringComparer.InvariantCultureIgnoreCase);
            var isrcTrackIdMapping = new ConcurrentDictionary<string, long>(localIsrcTrackIds, StringComparer.InvariantCultureIgnoreCase);

            _logger.Debug("Found local track mappings for {0} of {1} tracks", localDeezerIds.Count, isrcs.Count);

            // Except also removes duplicates, so an ISRC shared by several tracks is looked up
            // once. Example: isrcs [A, B, B, C] with only A mapped gives [B, C].
            var notMappedIsrcs = isrcs.Except(localIsrcTrackIds.Keys).ToList();

            if (notMappedIsrcs.Any())
            {
                //for the rest, check isrc lookup on the deezer api
                _logger.Debug("Doing ISRC lookup on deezer for {0} tracks", notMappedIsrcs.Count());

                // Each hit is saved through SaveSynchronizationTrack before TryAdd, so later runs
                // find it locally. A null lookup leaves that ISRC with no Deezer id.
                await notMappedIsrcs.ForEachAsync(10, async isrc =>
                {
                    var isrcLookup = await _deezerApi.GetTrackByISRCAsync(serviceAccount.AccessToken, isrc);
                    if (isrcLookup != null)
                    {
                        _logger.Debug("Saving local mapping for {0}", isrc);
                        _synchronizationTrackManager.SaveSynchronizationTrack(isrc, ServiceType.Deezer, isrcLookup.id.ToString());
                        isrcTrackIdMapping.TryAdd(isrc, isrcLookup.id);
                    }
                });
            }

            return isrcTrackIdMapping;
        }

        private List<Data.SynchronizationTrack> FilterOldMappings(GenericPlaylist genericPlaylist, List<Data.SynchronizationTrack> localDeezerIds)
        {
            //filter out mappings that are older than seven days to make sure they're checked again. this compensates for tracks that were temporarily unavailable and later added to deezer
            if (!_bigStaticPlaylistUsers.Contains(genericPlaylist.User, StringComparer.InvariantCultureIgnoreCase))
            {
                // Example: a mapping matched eight days ago fails this test and is dropped, so its
                // ISRC is looked up on Deezer again; one matched six days ago is kept.
                localDeezerIds = localDeezerIds.Where(t => t.MatchDate > DateTime.UtcNow.AddDays(-7)).ToList();
            }

            return localDeezerIds;
        }

        private async Task UpdatePlaylistTracks(PlaylistResponse existingDeezerPlaylist, GenericPlaylist newGenericPlaylist, ServiceAccount serviceAccount, PlaylistSynchronizationResult syncResult)
        {
            // Distinct runs before FilterNull and keeps first-occurrence order. Tracks without a
            // DeezerId are left out, and this list is also the final order sent below.
            List<long> newPlaylistTrackIds = newGenericPlaylist.Tracks.Select(p => p.DeezerId).Distinct().FilterNull().ToList();
            List<long> existingPlaylistTrackIds = existingDeezerPlaylist.tracks.data.Select(p => p.id).ToList();

            // Example: existing [1, 2, 3] and new [3, 4, 1] give remove [2] and add [4], and the
            // order call later sends [3, 4, 1].
            var trackIdsToRemove = existingPlaylistTrackIds.Except(newPlaylistTrackIds).ToList();

            _logger.Debug("Found {0} tracks to remove in target playlist: {1}", trackIdsToRemove.Count(), string.Join(",", trackIdsToRemove.Select(t => t)));

            var trackIdsToAdd = newPlaylistTrackIds.Except(existingPlaylistTrackIds).ToList();

            _logger.Debug("Found {0} tracks to add in target playlist: {1}", trackIdsToAdd.Count(), string.Join(",", trackIdsToAdd.Select(t => t)));

            long playlistId = existingDeezerPlaylist.id;

            if (trackIdsToRemove.Any())
            {
                _logger.Debug("Deleting {0} tracks in target playlist", trackIdsToRemove.Count());
                // Batch(100) splits the ids into chunks of at most 100, sent one after another;
                // 250 ids go out as 100, 100 and 50.
                foreach (IEnumerable<long> chunk in trackIdsToRemove.Batch(100))
                {
                    await _deezerApi.DeletePlaylistTracksAsync(serviceAccount.AccessToken, playlistId, chunk);
                }
                
                // The counts are set only after every chunk call has returned, so an exception in
                // any chunk leaves them unset.
                syncResult.DeletedTracks = trackIdsToRemove.Count;
                syncResult.MadeChange = true;
            }

            if (trackIdsToAdd.Any())
            {
                _logger.Debug("Adding {0} tracks to target playlist", trackIdsToAdd.Count());
                foreach (IEnumerable<long> chunk in trackIdsToAdd.Batch(100))
                {
                    await _deezerApi.AddTracksAsync(serviceAccount.AccessToken, playlistId, chunk);
                }

                syncResult.AddedTracks = trackIdsToAdd.Count;
                syncResult.MadeChange = true;
            }

            // Ordering runs on every sync, even with nothing added or deleted, so order changes in
            // the source reach the target. SyncedTrackCount counts the distinct mapped tracks.
            _logger.Debug("Setting order for {0} tracks", newPlaylistTrackIds.Count);
            syncResult.SyncedTrackCount = newPlaylistTrackIds.Count;
            await _deezerApi.OrderPlaylistTracksAsync(serviceAccount.AccessToken, playlistId, newPlaylistTrackIds);
        }
    }
}
