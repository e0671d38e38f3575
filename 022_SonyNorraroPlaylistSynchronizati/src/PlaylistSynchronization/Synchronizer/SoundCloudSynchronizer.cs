/*
 * Copies a generic playlist into a SoundCloud playlist that the settings name either by its web
 * URL or by its numeric id. CopyToPlaylistAsync builds a SoundCloudApi from the account and
 * account manager, then resolves and loads the target playlist. AddSongsToPlaylist searches
 * SoundCloud for each source track and sends all matches in a single add call. SetPlaylistInfo
 * then builds one update request, filling title and description according to the copy modes and
 * cutting them to length limits. The result returned is the one created at the start, with no
 * fields set by this code.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using NLog;
using Sony.Norraro.Contracts.Abstractions;
using Sony.Norraro.Contracts.Entities;
using Sony.Norraro.ErrorLogging;
using Sony.Norraro.PlaylistSynchronization.Data;
using Sony.Norraro.SoundCloud;
using Sony.Norraro.SoundCloud.Model;
using Sony.Norraro.Utility;
using Track = Sony.Norraro.SoundCloud.Model.Track;

namespace Sony.Norraro.PlaylistSynchronization.Synchronizer
{
    public class SoundCloudSynchronizer: ISynchronizer
    {
        private readonly IServiceAccountManager _serviceAccountManager;
        private readonly ErrorLoggingManager _errorLoggingManager;
        private Logger _logger;

        public SoundCloudSynchronizer(IServiceAccountManager serviceAccountManager, ErrorLoggingManager errorLoggingManager)
        {
            _serviceAccountManager = serviceAccountManager;
            _errorLoggingManager = errorLoggingManager;
            _logger = LogManager.GetLogger("PlaylistSynchronization");
        }

        public async Task<PlaylistSynchronizationResult> CopyToPlaylistAsync(GenericPlaylist genericPlaylist, Data.PlaylistSynchronization playlistSynchronization, ServiceAccount serviceAccount)
        {
            SoundCloudApi soundCloudApi = new SoundCloudApi(serviceAccount, _serviceAccountManager);
            PlaylistSynchronizationResult syncResult = new PlaylistSynchronizationResult();

            // A URL cannot parse as an integer, so for the URL form playlistId is replaced below
            // by the id of the fetched playlist.
            int? playlistId = playlistSynchronization.ToPlaylistId.ToIntOrDefault();

            PlaylistResponse playlistRequest;
            // The URL check comes before the numeric one; an id that is neither form reaches the
            // throw below.
            if (playlistSynchronization.ToPlaylistId.StartsWith("https://soundcloud.com"))
            {
                playlistRequest = await soundCloudApi.GetPlaylistAsync(playlistSynchronization.ToPlaylistId);
                playlistId = Convert.ToInt32(playlistRequest.id);
                _logger.Debug("SoundcloudSynchronizer for {0} to Soundcloud playlist: {1}", genericPlaylist.Name, playlistSynchronization.ToPlaylistId);
            }
            else if (playlistId.HasValue)
            {
                playlistRequest = await soundCloudApi.GetPlaylistAsync(playlistId.Value);
                _logger.Debug("SoundcloudSynchronizer for {0} to Soundcloud playlist: {1}", genericPlaylist.Name, playlistSynchronization.ToPlaylistId);
            } 
            else 
            {
                throw new PlaylistSynchronizationException("Could not parse toPlaylistId in Soundcloud-Sync.");
            }

            // A missing playlist stops the sync before any track or info change is sent.
            if (playlistRequest == null)
            {
                throw new PlaylistSynchronizationException("Could not find playlist with id " + playlistSynchronization.ToPlaylistId);
            }

            // Tracks are added by the fetched playlist's id; for URL input this and playlistId
            // come from the same response.
            await AddSongsToPlaylist(genericPlaylist, soundCloudApi, playlistRequest.id);

            // Both non-throwing branches above either set playlistId or check HasValue, so
            // ToString gives its digits here. This call runs even when both copy modes are None.
            await SetPlaylistInfo(soundCloudApi, genericPlaylist, playlistSynchronization, playlistId.ToString());

            return syncResult;
        }

        /// <summary>
        /// Matches each source track to one SoundCloud track, sending one search per track in
        /// sequence, and collects only id and ISRC for the add request.
        /// </summary>
        public async Task AddSongsToPlaylist(GenericPlaylist genericPlaylist, SoundCloudApi soundCloudApi, int playlistId)
        {
            List<Track> tracksToAdd = new List<Track>();


            if (genericPlaylist.Tracks.Any())
            {
                foreach (GenericTrack track in genericPlaylist.Tracks)
                {
                    List<TrackResponse> tracks = await soundCloudApi.GetTrackAsync(track.Name, track.ISRC);

                    // Prefers a result whose ISRC equals the source ISRC ignoring case; results
                    // with a blank ISRC are skipped first, so Equals is never called on a null.
                    var requestTrack = tracks.Where(t => !string.IsNullOrWhiteSpace(t.isrc)).FirstOrDefault(m => m.isrc.Equals(track.ISRC, StringComparison.InvariantCultureIgnoreCase));
                    if (requestTrack != null)
                    {
                        tracksToAdd.Add(new Track
                        {
                            id = requestTrack.id,
                            isrc = requestTrack.isrc,
                            title = string.Empty
                        });
                    }
                    else
                    {
                        // Falls back to the first search result even if its ISRC differs or is
                        // missing; a track with no results at all is left out.
                        var requestTrackWithoutIsrc = tracks.FirstOrDefault();
                        if (requestTrackWithoutIsrc != null)
                        {
                            tracksToAdd.Add(new Track
                            {
                                id = requestTrackWithoutIsrc.id,
                                isrc = requestTrackWithoutIsrc.isrc,
                                title = string.Empty
                            });
                        }
                    }
                }
            }

            // Runs even when the source has no tracks or nothing matched, in which case the list
            // sent is empty.
            await soundCloudApi.AddTracksToPlayListAsync(playlistId, tracksToAdd);
        }
        public async Task SetPlaylistInfo(SoundCloudApi soundCloudApi, GenericPlaylist genericPlaylist, Data.PlaylistSynchronization playlistSynchronization, string playlistId)
        {
            // The request starts with a fresh PlaylistInfo; this code sets title or description
            // only under the UseSetting and CopySource modes.
            var updatePlaylistInfo = new UpdatePlaylistInfoRequest()
            {
                playlist = new PlaylistInfo(),
            };

            if (playlistSynchronization.TitleCopyMode != FieldCopyMode.None)
            {
                if (playlistSynchronization.TitleCopyMode == FieldCopyMode.UseSetting)
                {
                    // Null or empty becomes an empty string, and anything over 100 characters is
                    // cut to its first 100; a 130-character title sends 100.
                    if (string.IsNullOrEmpty(playlistSynchronization.Title))
                    {
                        updatePlaylistInfo.playlist.title = string.Empty;
                    }
                    else if (playlistSynchronization.Title.Length > 100)
                    {
                        updatePlaylistInfo.playlist.title = playlistSynchronization.Title.Substring(0, 100);
                    }
                    else
                    {
                        updatePlaylistInfo.playlist.title = playlistSynchronization.Title;
                    }
                }
                else if (playlistSynchronization.TitleCopyMode == FieldCopyMode.CopySource)
                {
                    if (string.IsNullOrEmpty(genericPlaylist.Name))
                    {
                        updatePlaylistInfo.playlist.title = string.Empty;
                    }
                    else if (genericPlaylist.Name.Length > 100)
                    {
                        updatePlaylistInfo.playlist.title = genericPlaylist.Name.Substring(0, 100);
                    }
                    else
                    {
                        updatePlaylistInfo.playlist.title = genericPlaylist.Name;
                    }
                }
            }
            if (playlistSynchronization.DescriptionCopyMode != FieldCopyMode.None)
            {
                if (playlistSynchronization.DescriptionCopyMode == FieldCopyMode.UseSetting)
                {
                    // Descriptions follow the same rule with a 4000-character limit, so a
                    // 4500-character description sends its first 4000.
                    if (string.IsNullOrEmpty(playlistSynchronization.Description))
                    {
                        updatePlaylistInfo.playlist.description = string.Empty;
                    }
                    else if (playlistSynchronization.Description.Length > 4000)
                    {
                        updatePlaylistInfo.playlist.description = playlistSynchronization.Description.Substring(0, 4000);
                    }
                    else
                    {
                        updatePlaylistInfo.playlist.description = playlistSynchronization.Description;
                    }
                }
                else if (playlistSynchronization.DescriptionCopyMode == FieldCopyMode.CopySource)
                {
                    if (string.IsNullOrEmpty(genericPlaylist.Description))
                    {
                        updatePlaylistInfo.playlist.description = string.Empty;
                    }
                    else if (genericPlaylist.Description.Length > 4000)
                    {
                        updatePlaylistInfo.playlist.description = genericPlaylist.Description.Substring(0, 4000);
                    }
                    else
                    {
                        updatePlaylistInfo.playlist.description = genericPlaylist.Description;
                    }
                }
            }

            await soundCloudApi.UpdateTitleAndDescription(playlistId, updatePlaylistInfo);
        }
    }
}
