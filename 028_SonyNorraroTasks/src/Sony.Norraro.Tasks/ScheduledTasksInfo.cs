/*
 * Carries scheduled task statistics and start and end times as nullable properties, and converts
 * them to and from a Redis hash by reflection. The hash constructor fills every writable int? or
 * DateTime? property whose name matches a hash field. GetHashFields writes every such property
 * that has a value back out, so the two form a round trip keyed by property name. Properties of
 * any other type are ignored in both directions.
 */
using StackExchange.Redis;
using System;
using System.Linq;
using System.Reflection;

namespace Sony.Norraro.Tasks
{
    public class ScheduledTasksInfo
    {
        public ScheduledTasksInfo() { }
        public ScheduledTasksInfo(HashEntry[] hash)
        {
            // ToDictionary throws if the hash contains the same field name twice.
            var hashDict = hash.ToDictionary(k => k.Name, v => v.Value);

            foreach (var prop in GetType().GetProperties().Where(p => p.CanWrite && IsValidType(p.PropertyType)))
            {
                if (hashDict.ContainsKey(prop.Name))
                {
                    var val = hashDict[prop.Name];
                    if (prop.PropertyType == typeof(DateTime?))
                    {
                        // A field that fails to parse is skipped and its property stays null, as
                        // does a property with no matching field in the hash.
                        if (DateTime.TryParse(val, out var dtVal))
                        {
                            prop.SetValue(this, dtVal);
                        }
                    }
                    else if (prop.PropertyType == typeof(int?))
                    {
                        if (int.TryParse(val, out var intVal))
                        {
                            prop.SetValue(this, intVal);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Only these two nullable types take part in hash conversion; adding a property of either
        /// type includes it automatically.
        /// </summary>
        private bool IsValidType(Type type)
        {
            return type == typeof(DateTime?) || type == typeof(int?);
        }

        /// <summary>
        /// Null properties are left out, so reading the hash back leaves them null. Values are
        /// written with ToString and read with TryParse, both under the current culture; for
        /// example, UniquePlaylists = 42 becomes the field UniquePlaylists with the value 42.
        /// </summary>
        public HashEntry[] GetHashFields()
        {
            return GetType().GetProperties().Where(p => p.CanRead && IsValidType(p.PropertyType) && p.GetValue(this) != null)
                .Select(p => new HashEntry(p.Name, p.GetValue(this).ToString())).ToArray();
        }

        /// <summary>
        ///     Playlists
        /// </summary>
        public int? UniquePlaylists { get; set; }

        /// <summary>
        /// Property names are used as the hash field names, so renaming one stops values stored
        /// under the old name from being read.
        /// </summary>
        public int? UniqueEditorialPlaylists { get; set; }
        public int? UniqueBuzzPlaylists { get; set; }

        /// <summary>
        ///     Update playlists
        /// </summary>
        public DateTime? UpdatePlaylistsStart { get; set; }

        public DateTime? UpdatePlaylistsEnd { get; set; }
        public int? UpdatePlaylistsUniqueTracks { get; set; }

        /// <summary>
        ///     Playlist followers
        /// </summary>
        public DateTime? PlaylistFollowersStart { get; set; }

        public DateTime? PlaylistFollowersEnd { get; set; }

        /// <summary>
        ///     Release
        /// </summary>
        public DateTime? ReleaseStart { get; set; }

        public DateTime? ReleaseEnd { get; set; }
        public int? UniqueAlbumReleases { get; set; }
        public int? UniqueSingleReleases { get; set; }

        /// <summary>
        ///     Import buzz playlists
        /// </summary>
        public DateTime? ImportBuzzPlaylistsStart { get; set; }

        public DateTime? ImportBuzzPlaylistsEnd { get; set; }
        public int? ImportBuzzPlaylistsNumUsers { get; set; }
        public int? ImportBuzzPlaylistsNumNewPlaylists { get; set; }

        /// <summary>
        ///     ImportPlaylists
        /// </summary>
        public DateTime? ImportPlaylistsStart { get; set; }

        public DateTime? ImportPlaylistsEnd { get; set; }
        public int? ImportPlaylistsNumImported { get; set; }

        /// <summary>
        ///     PromotedTracks
        /// </summary>
        public DateTime? PromotedTracksStart { get; set; }

        public DateTime? PromotedTracksEnd { get; set; }
        public int? PromotedTracksUniqueTracks { get; set; }

        /// <summary>
        ///     SpotifyAnalytics;
        /// </summary>
        public DateTime? SpotifyAnalyticsStart { get; set; }

        public DateTime? SpotifyAnalyticsEnd { get; set; }
        public DateTime? SpotifyAnalyticsDateImported { get; set; }
        public int? SpotifyAnalyticsRowsImported { get; set; }

        /// <summary>
        ///     SpotifyCharts
        /// </summary>
        public DateTime? SpotifyChartsStart { get; set; }

        public DateTime? SpotifyChartsEnd { get; set; }
        public int? SpotifyChartsRowsImported { get; set; }

        /// <summary>
        ///     SyncStagingDatabase
        /// </summary>
        public DateTime? StagingDBSyncStart { get; set; }
        public DateTime? StagingDBSyncEnd { get; set; }
    }
}
