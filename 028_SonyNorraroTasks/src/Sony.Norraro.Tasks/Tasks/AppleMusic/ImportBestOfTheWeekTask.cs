/*
 * Scheduled import that refreshes the Best of the Week playlist for each Apple Music storefront
 * and stores its track list against the current logical Friday. It first combines the tracked
 * playlists with new entries for storefronts that have none, then processes each playlist through
 * ForEachAsync. For each one it fetches the full tracklist, compares it with the stored lists for
 * the affected and preceding Fridays, and only when ShouldPlaylistUpdate agrees saves playlist
 * data, song data, the Friday's track rows and a fresh cache entry, in that order. Errors are
 * logged per playlist so the others still run.
 */
using NLog;
using Sony.Norraro.AppleMusic;
using Sony.Norraro.AppleMusic.BestOfTheWeek;
using Sony.Norraro.AppleMusic.BestOfTheWeek.Caching;
using Sony.Norraro.AppleMusic.BestOfTheWeek.Entities;
using Sony.Norraro.AppleMusic.Data;
using Sony.Norraro.AppleMusic.Helpers;
using Sony.Norraro.AppleMusic.Models;
using Sony.Norraro.AppleMusic.Playlists;
using Sony.Norraro.NewMusicFriday;
using Sony.Norraro.Utility.Extensions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Sony.Norraro.Tasks.Tasks.AppleMusic
{
    public class ImportBestOfTheWeekTask : IScheduledTask
    {
        private readonly AppleMusicApi _appleMusicApi;
        private readonly AppleMusicPlaylistManager _appleMusicPlaylistManager;
        private readonly AppleMusicUpdateHelper _appleMusicUpdateHelper;
        private readonly BestOfTheWeekCacheProvider _cacheProvider;
        private readonly BestOfTheWeekFactory _botwFactory;
        private readonly BestOfTheWeekManager _botwManager;
        private readonly NewMusicFridayManager _nmfManager;
        private readonly Logger _logger;

        public ImportBestOfTheWeekTask(AppleMusicApi appleMusicApi,
                                       AppleMusicPlaylistManager appleMusicPlaylistManager,
                                       AppleMusicUpdateHelper appleMusicUpdateHelper,
                                       BestOfTheWeekCacheProvider cacheProvider,
                                       BestOfTheWeekFactory botwFactory,
                                       BestOfTheWeekManager botwManager,
                                       NewMusicFridayManager nmfManager)
        {
            _appleMusicApi = appleMusicApi;
            _appleMusicPlaylistManager = appleMusicPlaylistManager;
            _appleMusicUpdateHelper = appleMusicUpdateHelper;
            _cacheProvider = cacheProvider;
            _botwFactory = botwFactory;
            _botwManager = botwManager;
            _nmfManager = nmfManager;
            _logger = LogManager.GetLogger(nameof(ImportBestOfTheWeekTask));
        }

        public async Task<ScheduledTaskLog> ExecuteAsync(Guid scheduledTaskLogId)
        {
            var botwPlaylists = await GetPlaylistWithAllStorefronts();

            //Best Of The Week Playlists
            int botwPlaylistIndex = 0;
            // The affected Friday is the date new tracks are stored under; the preceding Friday's
            // tracks serve as the baseline for deciding whether the playlist really turned over.
            DateTime affectedFriday = _nmfManager.GetLogicalFridayForImport(DateTime.UtcNow);
            DateTime precedingFriday = _nmfManager.GetPrecedingFriday(affectedFriday);

            // The value 10 is handed to the ForEachAsync extension together with the per-playlist
            // body.
            await botwPlaylists.ForEachAsync(10, async (botwPlaylist) =>
            {
                try
                {
                    // Interlocked keeps the progress counter consistent when the body runs for
                    // several playlists at once.
                    _logger.Info($"Getting playlist {Interlocked.Increment(ref botwPlaylistIndex)} of {botwPlaylists.Count}");
                    var playlist = await _appleMusicApi.GetPlaylistWithFullTracklistAsync(botwPlaylist.Storefront, botwPlaylist.PlaylistId);
                    // Any missing level in the response yields null, which is treated like an
                    // empty playlist and only logged as a warning.
                    var tracksResult = playlist?.relationships?.tracks?.data;

                    if (tracksResult != null && tracksResult.Any())
                    {
                        // Each fetched track becomes a row keyed by storefront, playlist id and
                        // the affected Friday, with its position taken from ItemIndex.
                        var fetchedBotwTracks = tracksResult.ItemIndex()
                                                            .Select(x => new AppleMusicBestOfTheWeekPlaylistTrack
                                                            {
                                                                Date = affectedFriday,
                                                                PlaylistId = botwPlaylist.PlaylistId,
                                                                PlaylistIndex = x.Index,
                                                                SongId = x.Item.id,
                                                                Storefront = botwPlaylist.Storefront
                                                            })
                                                            .ToList();

                        var precedingFridayTracksInDb = _botwFactory.GetPlaylistTracksForFriday(botwPlaylist, precedingFriday);
                        var affectedFridayTracksInDb = _botwFactory.GetPlaylistTracksForFriday(botwPlaylist, affectedFriday);

                        // Nothing is written unless the fetched list differs from both stored
                        // Fridays and is mostly new songs, so a rerun within the same week leaves
                        // stored data alone.
                        if (ShouldPlaylistUpdate(precedingFridayTracksInDb, affectedFridayTracksInDb, fetchedBotwTracks))
                        {
                            _logger.Debug($"Updating {botwPlaylist.FullIdentifier} with {fetchedBotwTracks.Count} tracks");

                            // Song records are saved before the Friday's track rows are set, and
                            // the cache is rebuilt last so it reads the rows just stored.
                            await _appleMusicPlaylistManager.SetStorefrontSpecificDataAsync(botwPlaylist.Storefront, playlist);
                            await AddTracksDataToDatabase(fetchedBotwTracks, botwPlaylist);

                            _logger.Debug($"Setting {fetchedBotwTracks.Count} tracks for playlist {botwPlaylist.FullIdentifier}");
                            await _botwFactory.SetPlaylistTracksForFriday(fetchedBotwTracks, botwPlaylist, affectedFriday, _logger);
                            await CacheNewDataAsync(botwPlaylist, affectedFriday);
                        }
                    }
                    else
                    {
                        _logger.Warn("No available data for BotW import. Playlist: " + botwPlaylist.FullIdentifier);
                    }
                }
                catch (Exception exception)
                {
                    // Catching here confines a failure to this playlist; the others continue and
                    // the task still completes.
                    _logger.Error(exception, "Error while importing data for playlist " + botwPlaylist?.FullIdentifier);
                }
            }, null);

            // The task returns no log object.
            return null;
        }

        private async Task<IList<AppleMusicBestOfTheWeekPlaylist>> GetPlaylistWithAllStorefronts()
        {
            // Every storefront the API reports should have a tracked playlist; missing ones are
            // created below with one fixed playlist id.
            AllStorefrontsResponse apiResult = await _appleMusicApi.GetAllStorefrontsAsync();
            IList<AppleMusicBestOfTheWeekPlaylist> trackedPlaylists = _botwFactory.GetPlaylists();

            // If the storefront call gives no data, only the already tracked playlists are
            // processed, in the order the factory returns them.
            if (apiResult?.data != null)
            {
                // Search for storefronts without a tracked playlist
                var nonTrackedPlaylists = apiResult.data
                            .Select(x => x.id)
                            .Except(trackedPlaylists.Select(x => x.Storefront))
                            .Select(x => new AppleMusicBestOfTheWeekPlaylist
                            {
                                PlaylistId = "pl.2b0e6e332fdf4b7a91164da3162127b5",
                                Storefront = x,
                            })
                            .ToList();

                // New entries are stored before returning so later runs see them as tracked;
                // Except also removes duplicate storefront ids.
                if (nonTrackedPlaylists.Any())
                {
                    await _botwFactory.AddPlaylists(nonTrackedPlaylists);
                }

                // The merged list is sorted by storefront, so progress logs follow that order.
                return trackedPlaylists.Concat(nonTrackedPlaylists)
                                       .OrderBy(x => x.Storefront)
                                       .ToList();
            }

            return trackedPlaylists;
        }

        /// <summary>
        /// Returns true only when the fetched list differs from both stored lists and more than 80
        /// percent of its distinct songs were absent on the preceding Friday; for 50 fetched tracks
        /// the threshold is 40, so 41 new songs update the playlist and 40 do not.
        /// </summary>
        private bool ShouldPlaylistUpdate(IList<AppleMusicBestOfTheWeekPlaylistTrack> precedingFridayTracksInDb,
                                          IList<AppleMusicBestOfTheWeekPlaylistTrack> affectedFridayTracksInDb,
                                          IList<AppleMusicBestOfTheWeekPlaylistTrack> fetchedBotwTracks)
        {
            bool precedingFridayTrackChanged = _botwManager.IsTrackListChanged(precedingFridayTracksInDb, fetchedBotwTracks);
            bool affectedFridayTrackChanged = _botwManager.IsTrackListChanged(affectedFridayTracksInDb, fetchedBotwTracks);

            if (precedingFridayTrackChanged && affectedFridayTrackChanged)
            {
                float newSongThreshold = fetchedBotwTracks.Count * 0.8f;
                // Except counts distinct song ids, so a song repeated in the fetched list counts
                // once toward the new-song total.
                int newSongCount = fetchedBotwTracks.Select(x => x.SongId).Except(precedingFridayTracksInDb.Select(x => x.SongId)).Count();

                //Failsafe for mass deletion of playlistdata
                if (newSongCount > newSongThreshold)
                {
                    _logger.Debug($"Playlist {fetchedBotwTracks.FirstOrDefault()?.Storefront} is changed. Old count: {affectedFridayTracksInDb.Count} New count: {fetchedBotwTracks.Count}." +
                        $"\nOld tracks {string.Join("|", precedingFridayTracksInDb.Select(x => x.SongId))}\n" +
                        $"\nNew tracks {string.Join("|", fetchedBotwTracks.Select(x => x.SongId))}");

                    return true;
                }
            }

            return false;
        }

        private async Task CacheNewDataAsync(AppleMusicBestOfTheWeekPlaylist playlist, DateTime date)
        {
            // Tracks are read back from the factory rather than taken from the fetched list, so
            // the cache holds what was stored.
            var cacheTracks = await _botwFactory.GetPlaylistTracksAsync(playlist, date);
            _logger.Debug($"Setting new cache data for {playlist.FullIdentifier} with {cacheTracks.Count} tracks");
            _cacheProvider.SetPlaylistCollection(playlist, date, cacheTracks);
        }

        private async Task AddTracksDataToDatabase(IList<AppleMusicBestOfTheWeekPlaylistTrack> botwTracks, AppleMusicBestOfTheWeekPlaylist playlist)
        {
            // Song details are fetched for the playlist's storefront using the song ids, then
            // saved with their related data.
            var appleMusicSongs = await _appleMusicUpdateHelper.FetchAppleMusicSongsAsync(playlist.Storefront, botwTracks.Select(x => x.SongId));

            await _appleMusicUpdateHelper.SaveSongsWithRelatedDataAsync(appleMusicSongs, _logger);
        }
    }
}
