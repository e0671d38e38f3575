/*
 * Coordinates the factory and cache provider: track lists and the playlist map are read from the
 * distributed cache first, and loaded from the database and cached on a miss; adding a playlist
 * rebuilds the cached id to market map. Also holds the date arithmetic that maps any day to the
 * Friday an import belongs to, and the comparison used to decide whether a fetched tracklist
 * differs from the stored one.
 */
using MySql.Data.MySqlClient;
using PetaPoco.Business;
using Polly;
using Sony.Norraro.Contracts.Entities;
using Sony.Norraro.Database;
using Sony.Norraro.NewMusicFriday.Caching;
using Sony.Norraro.NewMusicFriday.Caching.Models;
using Sony.Norraro.NewMusicFriday.Models;
using Sony.Norraro.Utility.Extensions;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Sony.Norraro.NewMusicFriday
{
    public class NewMusicFridayManager
    {
        private readonly NewMusicFridayFactory _nmfFactory;
        private readonly NewMusicFridayCacheProvider _cacheProvider;

        public NewMusicFridayManager(NewMusicFridayFactory nmfFactory, NewMusicFridayCacheProvider cacheProvider)
        {
            _nmfFactory = nmfFactory;
            _cacheProvider = cacheProvider;
        }

        public SpotifyNewMusicFridayPlaylistTrack GetMostRecentSpotifyTrackForFriday(DateTime utcFriday, string playlistId)
        {
            // Newest track by Added among tracks that have an Added time for that day and
            // playlist; null when none do.
            return PetaPocoRepository.ReadOnlyInstance.FirstOrDefaultWithSql<SpotifyNewMusicFridayPlaylistTrack>("WHERE Added IS NOT NULL AND Date=@0 AND playlistId=@1 ORDER BY Added DESC", utcFriday.Date, playlistId);
        }

        /// <summary>
        /// ToDictionary throws if two playlists share a PlaylistId, in which case the cache is left
        /// as it was but the insert has already happened.
        /// </summary>
        public SpotifyNewMusicFridayPlaylist AddPlaylist(SpotifyNewMusicFridayPlaylist playlist)
        {
            // Update playlist in database
            playlist = _nmfFactory.AddPlaylist(playlist);
            // Force playlist reference cache to update all playlists
            _cacheProvider.SetPlaylistReferences(_nmfFactory.GetPlaylists().ToDictionary(k => k.PlaylistId, v => v.Market));
            return playlist;
        }

        /// <summary>
        /// Returns all of the available NMF-fridays in the database.
        /// </summary>
        public async Task<IList<DateTime>> GetAvailableFridays()
        {
            // Distinct days that have stored tracks, newest first.
            var dates = new List<DateTime>();
            var sql = "SELECT DISTINCT Date FROM tblSpotifyNewMusicFridayPlaylistTrack ORDER BY Date DESC";
            using (var conn = await DatabaseHandler.GetOpenConnectionAsync())
            using (var command = new MySqlCommand(sql, conn))
            using (var reader = await command.ExecuteReaderAsync())
            {
                while (reader.Read())
                {
                    dates.Add(reader.GetDateTime("Date"));
                }
            }
            return dates;
        }

        /// <summary>
        /// Always moves at least one day back, so a Friday input returns the Friday seven days
        /// earlier, and the time of day is kept. Example: Saturday 09:00 gives the day before at
        /// 09:00.
        /// </summary>
        public DateTime GetPrecedingFriday(DateTime utcDate)
        {
            do
            {
                utcDate = utcDate.AddDays(-1);
            } while (utcDate.DayOfWeek != DayOfWeek.Friday);

            return utcDate;
        }

        /// <summary>
        /// A Friday input returns that same day; otherwise steps back a day at a time, so Thursday
        /// goes back six days. The result is truncated to midnight.
        /// </summary>
        public DateTime GetPrecedingOrCurrentFriday(DateTime utcDate)
        {
            while (utcDate.DayOfWeek != DayOfWeek.Friday)
            {
                utcDate = utcDate.AddDays(-1);
            }
            return utcDate.Date;
        }

        /// <summary>
        /// A Friday returns that day; Thursday moves one day forward and Saturday six. The result
        /// is truncated to midnight.
        /// </summary>
        public DateTime GetNextOrCurrentFriday(DateTime utcDate)
        {
            while (utcDate.DayOfWeek != DayOfWeek.Friday)
            {
                utcDate = utcDate.AddDays(1);
            }
            return utcDate.Date;
        }

        /// <summary>
        /// Thursday maps to the next day; every other day, Friday included, maps to the current or
        /// preceding Friday, so Wednesday maps back five days.
        /// </summary>
        public DateTime GetLogicalFridayForImport(DateTime utcDate)
        {
            // If this is done in the middle of the day, on a Thursday, then 
            // we should go "right" to the following Friday, else left to previous friday
            if (utcDate.DayOfWeek == DayOfWeek.Thursday)
            {
                return GetNextOrCurrentFriday(utcDate);
            }
            else
            {
                return GetPrecedingOrCurrentFriday(utcDate);
            }
        }

        /// <summary>
        /// Reports a change when the counts differ, or when, after both lists are sorted by
        /// PlaylistIndex, any position has a different TrackId or Added value. PlaylistIndex values
        /// themselves, PlaylistId and Date are not compared. Example: swapping two tracks'
        /// positions counts as a change.
        /// </summary>
        public bool IsTrackListChanged(IList<SpotifyNewMusicFridayPlaylistTrack> existingTracklist, IList<SpotifyNewMusicFridayPlaylistTrack> newTracks)
        {
            // Both lists must be the same length
            if (existingTracklist.Count != newTracks.Count)
            {
                return true;
            }

            // Both lists must be sorted in the same way.
            existingTracklist = existingTracklist.OrderBy(x => x.PlaylistIndex).ToList();
            // OrderBy builds new lists, so the caller's lists keep their original order.
            newTracks = newTracks.OrderBy(x => x.PlaylistIndex).ToList();

            // Now look at each entry
            for (var i = 0; i < existingTracklist.Count; i++)
            {
                var a = existingTracklist[i];
                var b = newTracks[i];

                if (a.TrackId != b.TrackId || a.Added != b.Added)
                {
                    return true;
                }
            }

            return false;
        }

        public async Task<IDictionary<string, List<NewMusicFridayPlaylistTrackCacheModel>>> GetTracklists(IEnumerable<string> playlistIds, DateTime date)
        {
            // Results are added from inside the ForEachAsync callbacks into a
            // ConcurrentDictionary; TryAdd keeps the first list if the same playlist id is given
            // twice.
            var playlistCollections = new ConcurrentDictionary<string, List<NewMusicFridayPlaylistTrackCacheModel>>();
            await playlistIds.ForEachAsync(20, async playlistId =>
            {
                var tracks = await GetPlaylistTracksAsync(playlistId, date);
                playlistCollections.TryAdd(playlistId, tracks);
            });
            return playlistCollections;
        }

        /// <summary>
        /// Cache-aside lookup: a null from the cache triggers a database load whose result, even an
        /// empty list, is cached under the same playlist and date key, so later calls for an empty
        /// day do not query again.
        /// </summary>
        private async Task<List<NewMusicFridayPlaylistTrackCacheModel>> GetPlaylistTracksAsync(string playlistId, DateTime date)
        {
            // Try and get it from cache
            var playlistTracks = _cacheProvider.GetPlaylistCollection(playlistId, date);
            if (playlistTracks == null)
            {
                playlistTracks = await _nmfFactory.GetPlaylistTracksAsync(playlistId, date);
                _cacheProvider.SetPlaylistCollection(playlistId, date, playlistTracks);
            }
            return playlistTracks;
        }

        public IDictionary<string, string> GetPlaylistReferenceCacheItems()
        {
            var playlistReferences = _cacheProvider.GetPlaylistReferences();
            if (playlistReferences == null)
            {
                // On a cache miss the map is rebuilt from all playlist rows, the same shape
                // AddPlaylist writes, and stored for later calls.
                playlistReferences = PetaPocoRepository.ReadOnlyInstance.Fetch<SpotifyNewMusicFridayPlaylist>().ToDictionary(k => k.PlaylistId, v => v.Market);
                _cacheProvider.SetPlaylistReferences(playlistReferences);
            }
            return playlistReferences;
        }
    }
}
