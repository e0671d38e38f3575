/*
 * For each application, reads a Spotify playlist URL setting and a Deezer playlist id setting and
 * turns every track in those playlists into a PromotedTrack tagged with genres. ExecuteAsync loops
 * over the applications and, for each one, calls the Spotify and then the Deezer helper. Each
 * helper fetches its playlist and calls a generator that builds one PromotedTrack per track. When
 * a track has no genres, the generator falls back to the artist's genres. A failure for one track
 * or one application is logged and skipped, and the returned task log counts distinct Spotify URIs
 * plus distinct Deezer ids.
 */
using MoreLinq;
using NLog;
using Sony.Norraro.Core.PromotedTracks;
using Sony.Norraro.Core.Settings;
using Sony.Norraro.Contracts.Abstractions;
using Sony.Norraro.Contracts.Entities;
using Sony.Norraro.DeezerAPI;
using Sony.Norraro.ErrorLogging;
using Sony.Norraro.PlaylistGeneration;
using Sony.Norraro.SpotifyWebAPI;
using Sony.Norraro.SpotifyWebAPI.Model;
using Sony.Norraro.Utility.Extensions;
using Track = Sony.Norraro.Contracts.Entities.Track;
using System;
using System.Collections.Generic;
using System.Linq;


namespace Sony.Norraro.Tasks.Tasks.PublicApi
{
    public class PromotedTracksImport : IScheduledTask
    {
        private readonly SpotifyWebApi _spotifyWebApi;
        private readonly SettingsManager _settingsManager;
        private readonly PromotedTracksManager _promotedTracksManager;
        private readonly PlaylistGenerationManager _playlistGenerationManager;
        private readonly IApplicationInstanceManager _applicationInstanceManager;
        private readonly ErrorLoggingManager _errorLoggingManager;
        private readonly DeezerApi _deezerApi;

        /// <summary>
        /// Static, so it is shared by every instance and never reset here; each generator
        /// increments it when the track-level genre lookup returns nothing, so the logged total
        /// accumulates across runs in the same process.
        /// </summary>
        private static int _numberOfTrackGenreFails = 0;

        private readonly Logger _logger;

        public PromotedTracksImport(SpotifyWebApi spotifyWebApi, SettingsManager settingsManager,
            PromotedTracksManager promotedTracksManager, PlaylistGenerationManager playlistGenerationManager,
            IApplicationInstanceManager applicationInstanceManager, ErrorLoggingManager errorLoggingManager, DeezerApi deezerApi)
        {
            _spotifyWebApi = spotifyWebApi;
            _settingsManager = settingsManager;
            _promotedTracksManager = promotedTracksManager;
            _playlistGenerationManager = playlistGenerationManager;
            _applicationInstanceManager = applicationInstanceManager;
            _errorLoggingManager = errorLoggingManager;
            _deezerApi = deezerApi;

            _logger = LogManager.GetLogger("PromotedTracksImport");
        }

        /// <summary>
        /// Returns a ScheduledTaskLog holding one data log whose Rows is the number of distinct
        /// promoted tracks found across all applications; per-application errors do not fail the
        /// task.
        /// </summary>
        public async System.Threading.Tasks.Task<ScheduledTaskLog> ExecuteAsync(Guid scheduledTaskLogId)
        {
            var taskLog = new ScheduledTaskLog();
            var dataLog = new ScheduledTaskDataLog("SpotifyPromotedTrack", DateTimeOffset.UtcNow, scheduledTaskLogId);

            _logger.Debug("Start promoted tracks update");

            var allPromotedTracks = new List<PromotedTrack>();

            foreach (var app in _applicationInstanceManager.GetApplications())
            {
                // Any exception escaping either helper or the store call lands in the catch, so
                // that application stores nothing and contributes nothing to the totals.
                try
                {
                    var promotedTracks = new List<PromotedTrack>();

                    var spotifyTracks = await GetSpotifyPromotedTracksAsync(app);
                    promotedTracks.AddRange(spotifyTracks);

                    var deezerTracks = await GetDeezerPromotedTracksAsync(app);
                    promotedTracks.AddRange(deezerTracks);

                    // Reached only after both the Spotify and Deezer fetches for this application
                    // have returned, so the stored list always holds both services' tracks
                    // together.
                    await _promotedTracksManager.SetPromotedTracksAsync(app, promotedTracks);
                    allPromotedTracks.AddRange(promotedTracks);

                }
                catch (Exception e)
                {
                    _errorLoggingManager.LogError(e);
                    _logger.Error(e);
                }
            }

            _logger.Debug($"Failed to get any genres for {_numberOfTrackGenreFails} tracks.");
            _logger.Debug("Personas updated");

            // Tracks without an ExtendedTrack or URI are dropped by the null-conditional filter.
            // For example, if two applications promote the same Spotify URI and one Deezer id
            // appears twice, each count is 1 and Rows is 2. A track carrying both a URI and a
            // Deezer id counts in both.
            var spotifyPromotedTrackCount = allPromotedTracks.Select(p => p.ExtendedTrack).Where(p => p?.SpotifyLink?.Uri != null).DistinctBy(p => p.SpotifyLink.Uri).Count();
            var deezerPromotedTrackCount = allPromotedTracks.Select(p => p.ExtendedTrack).Where(p => p?.DeezerId != null).DistinctBy(p => p.DeezerId).Count();

            dataLog.Finished = DateTimeOffset.UtcNow;
            dataLog.Rows = deezerPromotedTrackCount + spotifyPromotedTrackCount;
            taskLog.DataLogs.Add(dataLog);
            return taskLog;
        }

        /// <summary>
        /// A setting value of zero or less means Deezer is not configured for this application, and
        /// an empty list is returned.
        /// </summary>
        private async System.Threading.Tasks.Task<List<PromotedTrack>> GetDeezerPromotedTracksAsync(Application app)
        {
            var promotedTracks = new List<PromotedTrack>();
            var playlistId = _settingsManager.GetIntSetting("DeezerPromotedTracksPlaylist", app);


            if (playlistId > 0)
            {
                _logger.Debug($"Beginning deezer promoted tracks sync for {app.Name}");
                _logger.Debug($"Will fetch playlist:{playlistId}");

                var tracks = await _deezerApi.GetAllPlaylistTracksAsync(playlistId);

                if (tracks != null)
                {
                    _logger.Debug("Fetched deezer playlist");
                    _logger.Debug($"playlist contains {tracks.Count} tracks");

                    // The Select is lazy, so a non-numeric id only throws when
                    // GetMultipleTracksAsync enumerates it. That happens outside the per-track try
                    // and aborts the whole application.
                    var trackIds = tracks.Select(t => long.Parse(t.id));

                    var fullTracks = await _deezerApi.GetMultipleTracksAsync(trackIds);

                    foreach (var track in fullTracks)
                    {
                        // Per-track try: a track that fails to convert is logged and left out
                        // while the rest of the playlist continues.
                        try
                        {
                            var promotedTrack = await GenerateDeezerPromotedTrackAsync(app, track);
                            promotedTracks.Add(promotedTrack);

                        }
                        catch (Exception e)
                        {
                            _errorLoggingManager.LogError(e);
                            _logger.Error(e, $"Could not generate promoted track for {track.title}");
                        }
                    }
                }
                else
                {
                    _logger.Warn($"Could not get playlist for {playlistId}");
                }
            }
            return promotedTracks;
        }

        /// <summary>
        /// id and duration are parsed from strings, so a malformed value throws here and the
        /// caller's per-track catch drops the track. The artist name may be null when the response
        /// has no artist.
        /// </summary>
        private async System.Threading.Tasks.Task<PromotedTrack> GenerateDeezerPromotedTrackAsync(Application app, DeezerAPI.Model.TrackResponse track)
        {
            var artist = track.artist?.name;
            _logger.Debug($"Fetching info for: {artist} - {track.title}");

            var promotedTrack = new PromotedTrack
            {
                ServiceType = Contracts.Definitions.ServiceType.Deezer,
                ApplicationId = app.ID,
                ExtendedTrack = new ExtendedTrack
                {
                    DeezerId = long.Parse(track.id),
                    Duration = int.Parse(track.duration),
                    ISRC = track.isrc,
                    DeezerIds = new List<long> {long.Parse(track.id)},
                    Tempo = track.bpm,
                    Title = track.title,
                    ArtistName = track.artist?.name,
                    Territories = track.available_countries,
                }
            };

            var localTrack = new Track(artist, track.title);
            // Genres are looked up for the artist/title pair first; only an empty result triggers
            // the artist-only lookup below.
            var trackGenres = (await _playlistGenerationManager.GetGenresAsync(app, localTrack)).ToList();

            if (!trackGenres.Any())
            {
                _numberOfTrackGenreFails++;
                trackGenres = (await _playlistGenerationManager.GetGenresAsync(app, new Contracts.Entities.Artist(artist))).ToList();
            }

            // Each genre result becomes a Tag carrying its score; if both lookups were empty the
            // track gets an empty tag list rather than null.
            promotedTrack.Tags = trackGenres.Select(g => new Tag
            {
                Name = g.Genre,
                Score = g.Score
            }).ToList();
            
            return promotedTrack;
        }

        /// <summary>
        /// A blank or whitespace setting means Spotify is not configured, and an empty list is
        /// returned; otherwise the playlist id is extracted from the configured URL.
        /// </summary>
        private async System.Threading.Tasks.Task<List<PromotedTrack>> GetSpotifyPromotedTracksAsync(Application app)
        {
            var promotedTracks = new List<PromotedTrack>();
            var playlistUrl = _settingsManager.GetStringSetting("PromotedTracksPlaylist", app);

            if (!String.IsNullOrWhiteSpace(playlistUrl))
            {
                _logger.Debug($"Beginning promoted tracks sync for {app.Name}");
                _logger.Debug($"Will fetch playlist:{playlistUrl}");

                var playlistId = new SpotifyLink(playlistUrl).ExtractPlaylistID();

                var playlistTracks = await _spotifyWebApi.GetAllPlaylistTracksByIdAsync(playlistId);

                if (playlistTracks != null)
                {
                    _logger.Debug("Fetched playlist");
                    _logger.Debug($"playlist contains {playlistTracks.Count()} tracks");

                    // Deduplicating by URI keeps the first occurrence of each track, so the
                    // URI-keyed dictionary below never sees a duplicate key; ToDictionary would
                    // otherwise throw and abort the application. Artist is the first listed
                    // artist, or null when there is none.
                    var localTracks = playlistTracks.DistinctBy(k => k.track.uri).Select(PlaylistTrackItem => new Track(PlaylistTrackItem.track.artists?.FirstOrDefault()?.name, PlaylistTrackItem.track.name)
                    {
                        SpotifyLink = new SpotifyLink(PlaylistTrackItem.track.uri),
                        Territories = new List<string>(),
                    }).ToList();

                    var localTracksDic = localTracks.ToDictionary(k => k.SpotifyLink.Uri, v => v);

                    // Extended data is requested in one batch for all deduplicated tracks;
                    // building its dictionary by URI throws on duplicate URIs, outside the
                    // per-track try.
                    var extendedTracks = await _playlistGenerationManager.GetExtendedTracksAsync(localTracks);

                    var extendedTracksDic = extendedTracks.ToDictionary(k => k.SpotifyLink.Uri, v => v);

                    // Iterates the original items, not the deduplicated list, so a track listed
                    // twice yields two PromotedTracks sharing the same looked-up objects; the Rows
                    // count in ExecuteAsync deduplicates them by URI.
                    foreach (var track in playlistTracks)
                    {
                        try
                        {
                            // GetValueOrDefault yields null when the batch returned no extended
                            // data for this URI, which the generator handles with a minimal
                            // ExtendedTrack.
                            var localTrack = localTracksDic.GetValueOrDefault(track.track.uri);
                            var extendedTrack = extendedTracksDic.GetValueOrDefault(track.track.uri);
                            var promotedTrack = await GenerateSpotifyPromotedTrackAsync(app, track, localTrack, extendedTrack);
                            promotedTracks.Add(promotedTrack);
                        }
                        catch (Exception e)
                        {
                            _errorLoggingManager.LogError(e);
                            _logger.Error(e, $"Could not generate promoted track for {track.track.name}");
                        }
                    }
                }
                else
                {
                    _logger.Warn($"Could not get playlist for {playlistUrl}");
                }
            }
            return promotedTracks;
        }

        private async System.Threading.Tasks.Task<PromotedTrack> GenerateSpotifyPromotedTrackAsync(Application app, PlaylistTrackItem track, Track localTrack, ExtendedTrack extendedTrack)
        {

            // First() throws when the track lists no artists; the caller's per-track catch then
            // drops the track.
            var artist = track.track.artists.First();

            var __name = artist.name + " - " + track.track.name;
            _logger.Debug($"Fetching info for: {__name}");

            var promotedTrack = new PromotedTrack
            {
                ServiceType = Contracts.Definitions.ServiceType.Spotify,
                ApplicationId = app.ID,
            };

            var trackGenres = (await _playlistGenerationManager.GetGenresAsync(app, localTrack)).ToList();

            if (!trackGenres.Any())
            {
                _numberOfTrackGenreFails++;
                trackGenres = (await _playlistGenerationManager.GetGenresAsync(app, new Contracts.Entities.Artist(artist.name))).ToList();
            }

            // Without extended data the track still gets an ExtendedTrack holding just its Spotify
            // link, so it is counted by URI in ExecuteAsync.
            if (extendedTrack != null)
            {
                promotedTrack.ExtendedTrack = extendedTrack;
            }
            else
            {
                promotedTrack.ExtendedTrack = new ExtendedTrack { SpotifyLink = new SpotifyLink(track.track.uri) };
            }
            promotedTrack.Tags = trackGenres.Select(g => new Tag
            {
                Name = g.Genre,
                Score = g.Score
            }).ToList();

            return promotedTrack;
        }
    }
}
