/*
 * Reads a file of one JSON stream record per line for one market and adds up stream counts by OS,
 * device, source and playlist origin, both for the whole market and for each playlist, while
 * collecting distinct user ids in shared concurrent sets. Each parsed line goes through
 * GetDetailedStreamInformation, whose Set helpers bump counters with Interlocked and record users.
 * UpdatePlaylistStreamInformation sends playlist streams down the same path into a per-playlist
 * summary. Distinct-user totals are copied into the summaries only after every line is done, since
 * the sets keep growing during the loop. A second, lighter pass only gathers playlist URIs missing
 * from the known playlist list.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Jil;
using log4net;
using MoreLinq;
using Sony.Norraro.Utility.Extensions;
using Sony.Norraro.SpotifyAnalytics.Data;
using Sony.Norraro.SpotifyAnalytics.Models;

namespace Sony.Norraro.SpotifyAnalytics
{
    public class SpotifyAnalyticsAnalyzer
    {
        private readonly ILog _logger;
        /// <summary>
        /// Static so that the worker threads of every instance share one lock; the clear, move and
        /// write steps of a progress update must not interleave across threads.
        /// </summary>
        private static readonly object _ConsoleWriterLock = new object();

        public SpotifyAnalyticsAnalyzer()
        {
            _logger = LogManager.GetLogger("SpotifyAnalyticsUpdate");
        }

        /// <summary>
        /// A line that fails to parse or throws while counting is logged and skipped, but it still
        /// adds to row, so the logged total counts lines attempted, not lines aggregated.
        /// TrackInformation gets ISRC and UPC only for track ids found in tracksDictionary.
        /// NewPlaylists gets playlist URIs absent from inputData.AllPlaylistUris.
        /// </summary>
        public async Task<AnalyticsData> AnalyzeStreamsMarketDataFileAsync(
            string streamsFilePath,
            ConcurrentDictionary<string, AdditionalTrackData> tracksDictionary,
            string market,
            DateTime fileDate,
            AnalysisInputData inputData)
        {
            // Concurrent collections are used because the loop body below may run for several
            // lines at once.
            var analyticsData = new AnalyticsData
            {
                TrackInformation = new ConcurrentDictionary<string, AdditionalTrackData>(),
                StreamInformation = new StreamDataSummaryForAnalysis
                {
                    Market = market,
                    Date = fileDate
                },
                PlaylistStreamInformation = new ConcurrentDictionary<string, StreamDataSummaryForAnalysis>(),
                NewPlaylists = new ConcurrentDictionary<string, byte>()
            };
            // Each set is a ConcurrentDictionary with dummy byte values, so a repeated user id is
            // stored once and Count gives distinct users; a user streaming three times from search
            // raises SourceSearch by 3 but adds one entry to SearchSourceUsers.
            var users = new SpotifyAnalyticsUniqueUsers
            {
                UsersPerPlaylist = new ConcurrentDictionary<string, ConcurrentDictionary<string, byte>>(),
                AllUsers = new ConcurrentDictionary<string, byte>(),
                AlbumSourceUsers = new ConcurrentDictionary<string, byte>(),
                ArtistSourceUsers = new ConcurrentDictionary<string, byte>(),
                CollectionSourceUsers = new ConcurrentDictionary<string, byte>(),
                SearchSourceUsers = new ConcurrentDictionary<string, byte>(),
                PlaylistSourceUsers = new ConcurrentDictionary<string, byte>(),
                OtherSourceUsers = new ConcurrentDictionary<string, byte>(),
                DesktopDeviceUsers = new ConcurrentDictionary<string, byte>(),
                MobileDeviceUsers = new ConcurrentDictionary<string, byte>(),
                TabletDeviceUsers = new ConcurrentDictionary<string, byte>(),
            };

            // ReadLines enumerates lazily, so the file is read line by line during the loop rather
            // than loaded up front.
            var streams = File.ReadLines(streamsFilePath);
            _logger.Info($"\nAnalyzing tracks and streams for market {market}");
            var row = 0;
            var missedRow = 0;
            var startTime = DateTime.Now;
            Console.WriteLine("Number of rows analyzed:");
            Console.Write(row);
            // A hash set gives a constant-time membership test for each playlist stream checked
            // below.
            var allPlaylists = Enumerable.ToHashSet(inputData.AllPlaylistUris);

            // Because the body can run for more than one line at a time, every shared update
            // inside it goes through concurrent collections or Interlocked.
            await streams.ForEachAsync(10, async line =>
            {
                if (!string.IsNullOrWhiteSpace(line))
                {
                    try
                    {
                        var streamsObject = ParseStreamObject(line);

                        // The lookup is by TrackId but the entry is keyed by TrackUri; TryAdd
                        // keeps the first entry, so repeated streams of one track add nothing.
                        // Unknown tracks are still counted as streams.
                        if (tracksDictionary.TryGetValue(streamsObject.TrackId, out var trackData))
                        {
                            analyticsData.TrackInformation.TryAdd(
                                trackData.TrackUri,
                                new AdditionalTrackData
                                {
                                    ISRC = trackData.ISRC,
                                    UPC = trackData.UPC
                                });
                        }
                        // Passing the full users object lets the market summary's device and
                        // source counters also feed the distinct-user sets.
                        analyticsData.StreamInformation = GetDetailedStreamInformation(streamsObject,
                            analyticsData.StreamInformation, market, inputData.SonyPlaylistsByMarket,
                            users);

                        // Only playlist-source streams change the per-playlist summaries; other
                        // sources leave them untouched.
                        UpdatePlaylistStreamInformation(
                            streamsObject,
                            analyticsData.PlaylistStreamInformation,
                            market,
                            inputData.SonyPlaylistsByMarket,
                            users);

                        if (streamsObject.Source == StreamSource.Playlist)
                        {
                            var playlistUri = streamsObject.SourceUri;
                            if (!allPlaylists.Contains(playlistUri))
                            {
                                // TryAdd ignores a URI already recorded, so each new playlist
                                // appears once however many streams it has.
                                analyticsData.NewPlaylists.TryAdd(playlistUri, 0);
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        _logger.Error(e);
                    }
                    Interlocked.Increment(ref row);
                    // Progress is printed when row reaches a multiple of 100000, e.g. after the
                    // 200000th non-blank line.
                    if (row % 100000 == 0)
                    {
                        WritePositionToConsole(row);
                    }
                }
                else
                {
                    // Blank or whitespace-only lines never reach the parser and are not part of
                    // row.
                    ++missedRow;
                }
            });
 
            Console.Write("\n");
            // Read only after the loop, when the sets can no longer grow, so these are final
            // distinct-user counts for the market.
            analyticsData.StreamInformation.UniqueUsers = users.AllUsers.Count;
            analyticsData.StreamInformation.UniqueUsersDeviceDesktop = users.DesktopDeviceUsers.Count;
            analyticsData.StreamInformation.UniqueUsersDeviceMobile = users.MobileDeviceUsers.Count;
            analyticsData.StreamInformation.UniqueUsersDeviceTablet = users.TabletDeviceUsers.Count;
            analyticsData.StreamInformation.UniqueUsersSourceAlbum = users.AlbumSourceUsers.Count;
            analyticsData.StreamInformation.UniqueUsersSourceArtist = users.ArtistSourceUsers.Count;
            analyticsData.StreamInformation.UniqueUsersSourceCollection = users.CollectionSourceUsers.Count;
            analyticsData.StreamInformation.UniqueUsersSourceOther = users.OtherSourceUsers.Count;
            analyticsData.StreamInformation.UniqueUsersSourcePlaylist = users.PlaylistSourceUsers.Count;
            analyticsData.StreamInformation.UniqueUsersSourceSearch = users.SearchSourceUsers.Count;
            // Every key in PlaylistStreamInformation also exists in UsersPerPlaylist, because
            // UpdatePlaylistStreamInformation adds both for the same URI before counting, so this
            // indexer lookup finds its entry.
            analyticsData.PlaylistStreamInformation.ForEach(p =>
                p.Value.UniqueUsers = users.UsersPerPlaylist[p.Key].Count);

            var duration = DateTime.Now.Subtract(startTime);
            // Elapsed time is logged as hours, minutes and seconds plus milliseconds; 1 h 2 min 3
            // s 450 ms logs as 01:02:03.450.
            _logger.Info($"Finished analysis of {row} rows in {duration.Hours:D2}:{duration.Minutes:D2}:{duration.Seconds:D2}.{duration.Milliseconds}");
            return analyticsData;
        }

        /// <summary>
        /// Only NewPlaylists is filled; the other AnalyticsData members are left unset.
        /// Parallel.ForEach returns only after every line is handled, so the returned set is
        /// complete.
        /// </summary>
        public async Task<AnalyticsData> AnalyzeNewPlaylistsAsync(
            string streamsFilePath,
            string market,
            AnalysisInputData inputData)
        {
            var analyticsData = new AnalyticsData
            {
                NewPlaylists = new ConcurrentDictionary<string, byte>()
            };

            var streams = File.ReadLines(streamsFilePath);
            _logger.Info($"\nAnalyzing new playlists for market {market}");
            var row = 0;
            var missedRow = 0;
            var startTime = DateTime.Now;
            Console.WriteLine("Number of rows analyzed:");
            Console.Write(row);
            var existingPlaylists = Enumerable.ToHashSet(inputData.AllPlaylistUris);

            // lineNumber is the zero-based position in the file, blank lines included, so progress
            // shows file position at every 10000th line rather than the row count.
            Parallel.ForEach(streams, (line, pls, lineNumber) =>
            {
                if (!string.IsNullOrWhiteSpace(line))
                {
                    try
                    {
                        var streamsObject = ParseStreamObject(line);

                        if (streamsObject.Source == StreamSource.Playlist)
                        {
                            var playlistUri = streamsObject.SourceUri;
                            if (!existingPlaylists.Contains(playlistUri))
                            {
                                analyticsData.NewPlaylists.TryAdd(playlistUri, 0);
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        _logger.Error(e);
                    }
                    Interlocked.Increment(ref row);
                    if (lineNumber % 10000 == 0)
                    {
                        WritePositionToConsole(lineNumber);
                    }
                }
                else
                {
                    ++missedRow;
                }
            });

            Console.Write("\n");
            var duration = DateTime.Now.Subtract(startTime);
            _logger.Info($"Finished analysis of {row} rows in {duration.Hours:D2}:{duration.Minutes:D2}:{duration.Seconds:D2}.{duration.Milliseconds}");
            return analyticsData;
        }

        /// <summary>
        /// Takes a long so both the int row count and the long line index from Parallel.ForEach can
        /// be passed.
        /// </summary>
        private void WritePositionToConsole(long lineNumber)
        {
            lock (_ConsoleWriterLock)
            {
                ClearCurrentConsoleLine();
                Console.SetCursorPosition(0, Console.CursorTop);
                Console.Write(lineNumber);
            }
        }

        /// <summary>
        /// Saving CursorTop first matters: writing WindowWidth spaces can wrap the cursor to the
        /// next row, and the cursor must return to column 0 of the row just cleared.
        /// </summary>
        private static void ClearCurrentConsoleLine()
        {
            int currentLine = Console.CursorTop;
            Console.SetCursorPosition(0, Console.CursorTop);
            Console.Write(new string(' ', Console.WindowWidth));
            Console.SetCursorPosition(0, currentLine);
        }

        /// <summary>
        /// Malformed JSON throws here; the callers' catch blocks log it and move on to the next
        /// line.
        /// </summary>
        private StreamsApiObject ParseStreamObject(string line)
        {
            return JSON.Deserialize<StreamsApiObject>(line);
        }

        /// <summary>
        /// Counts go into the per-playlist summary with users set to null, so they feed no
        /// market-level user sets; each playlist's distinct users are kept in UsersPerPlaylist
        /// instead. TryAdd leaves an existing summary in place, so every stream of a playlist
        /// updates the same summary object.
        /// </summary>
        private void UpdatePlaylistStreamInformation(StreamsApiObject streamsObject,
            ConcurrentDictionary<string, StreamDataSummaryForAnalysis> playlistStreamInformation,
            string market,
            IDictionary<string, string> sonyPlaylistMarketsByUri, 
            SpotifyAnalyticsUniqueUsers users)
        {
            //Track only playlist instances of streams
            if (streamsObject.Source == StreamSource.Playlist)
            {
                var playlistUri = streamsObject.SourceUri;
                playlistStreamInformation.TryAdd(playlistUri, new StreamDataSummaryForAnalysis());
                users.UsersPerPlaylist.GetOrAdd(playlistUri, new ConcurrentDictionary<string, byte>())
                    .GetOrAdd(streamsObject.UserId, 0);
                playlistStreamInformation[playlistUri] = GetDetailedStreamInformation(streamsObject,
                    playlistStreamInformation[playlistUri], market, sonyPlaylistMarketsByUri, null);
            }
        }

        /// <summary>
        /// TotalStreams rises once per stream. SetStreamOS and SetStreamSource each add to exactly
        /// one bucket, so their buckets sum to TotalStreams; SetStreamDevice adds to at most one,
        /// so device counts can sum to less. A null users skips all user tracking through the
        /// null-conditional calls.
        /// </summary>
        private StreamDataSummaryForAnalysis GetDetailedStreamInformation(StreamsApiObject streamsObject,
            StreamDataSummaryForAnalysis streamSummary, string market,
            IDictionary<string, string> sonyPlaylistMarketsByUri, SpotifyAnalyticsUniqueUsers users)
        {
            Interlocked.Increment(ref streamSummary.TotalStreams);
            streamSummary = SetStreamOS(streamsObject, streamSummary);
            streamSummary = SetStreamDevice(streamsObject, streamSummary, users);
            streamSummary = SetStreamSource(streamsObject, streamSummary, users);
            streamSummary = SetSonyStream(streamsObject, streamSummary, market, sonyPlaylistMarketsByUri);
            users?.AllUsers?.TryAdd(streamsObject.UserId, 0);
            return streamSummary;
        }

        /// <summary>
        /// A playlist stream counts toward StreamsFromSonyPlaylists when its SourceUri is a key in
        /// the map, whatever the mapped market. It also counts toward StreamsFromLocalSonyPlaylists
        /// when the mapped market equals market ignoring case, e.g. map value "se" with market
        /// "SE".
        /// </summary>
        private StreamDataSummaryForAnalysis SetSonyStream(StreamsApiObject streamsObject,
            StreamDataSummaryForAnalysis streamSummary,
            string market,
            IDictionary<string, string> sonyPlaylistMarketsByUri)
        {
            //Stream was from a Sony playlist of any market
            if (streamsObject.Source == StreamSource.Playlist)
            {
                // An unknown URI returns null, which skips both counters.
                string playlistMarket = sonyPlaylistMarketsByUri.GetValueOrDefault(streamsObject.SourceUri);
                if (playlistMarket != null)
                {
                    Interlocked.Increment(ref streamSummary.StreamsFromSonyPlaylists);
                    if (playlistMarket.Equals(market, StringComparison.InvariantCultureIgnoreCase))
                    {
                        //Stream was from a playlist of the correct market
                        Interlocked.Increment(ref streamSummary.StreamsFromLocalSonyPlaylists);
                    }
                }
            }

            return streamSummary;
        }

        private StreamDataSummaryForAnalysis SetStreamOS(StreamsApiObject streamsObject,
            StreamDataSummaryForAnalysis streamSummary)
        {
            // Lower-casing makes the match case-insensitive, so "Windows" and "WINDOWS" both count
            // as windows; any value outside the four names lands in OSOtherStreams.
            var os = streamsObject.Os.ToLowerInvariant();
            if (os == "windows")
            {
                Interlocked.Increment(ref streamSummary.OSWindowsStreams);
            }
            else if (os == "ios")
            {
                Interlocked.Increment(ref streamSummary.OSiOSStreams);
            }
            else if (os == "android")
            {
                Interlocked.Increment(ref streamSummary.OSAndroidStreams);
            }
            else if (os == "mac")
            {
                Interlocked.Increment(ref streamSummary.OSMacOSStreams);
            }
            else
            {
                Interlocked.Increment(ref streamSummary.OSOtherStreams);
            }

            return streamSummary;
        }

        private StreamDataSummaryForAnalysis SetStreamDevice(StreamsApiObject streamsObject,
            StreamDataSummaryForAnalysis streamSummary,
            SpotifyAnalyticsUniqueUsers users)
        {
            // Device types other than these three add to no device counter and to no device user
            // set.
            if (streamsObject.DeviceType == DeviceType.Desktop)
            {
                Interlocked.Increment(ref streamSummary.DeviceDesktopStreams);
                users?.DesktopDeviceUsers?.TryAdd(streamsObject.UserId, 0);
            }
            else if (streamsObject.DeviceType == DeviceType.Mobile)
            {
                Interlocked.Increment(ref streamSummary.DeviceMobileStreams);
                users?.MobileDeviceUsers?.TryAdd(streamsObject.UserId, 0);
            }
            else if (streamsObject.DeviceType == DeviceType.Tablet)
            {
                Interlocked.Increment(ref streamSummary.DeviceTabletStreams);
                users?.TabletDeviceUsers?.TryAdd(streamsObject.UserId, 0);
            }
            
            return streamSummary;
        }

        private StreamDataSummaryForAnalysis SetStreamSource(StreamsApiObject streamsObject,
            StreamDataSummaryForAnalysis streamSummary,
            SpotifyAnalyticsUniqueUsers users)
        {
            // The final else takes every remaining source value, so exactly one source counter and
            // one source user set change per stream.
            if (streamsObject.Source == StreamSource.Playlist)
            {
                Interlocked.Increment(ref streamSummary.SourcePlaylist);
                users?.PlaylistSourceUsers?.TryAdd(streamsObject.UserId, 0);
            }
            else if (streamsObject.Source == StreamSource.Search)
            {
                Interlocked.Increment(ref streamSummary.SourceSearch);
                users?.SearchSourceUsers?.TryAdd(streamsObject.UserId, 0);
            }
            else if (streamsObject.Source == StreamSource.Artist)
            {
                Interlocked.Increment(ref streamSummary.SourceArtist);
                users?.ArtistSourceUsers?.TryAdd(streamsObject.UserId, 0);
            }
            else if (streamsObject.Source == StreamSource.Album)
            {
                Interlocked.Increment(ref streamSummary.SourceAlbum);
                users?.AlbumSourceUsers?.TryAdd(streamsObject.UserId, 0);
            }
            else if (streamsObject.Source == StreamSource.Collection)
            {
                Interlocked.Increment(ref streamSummary.SourceCollection);
                users?.CollectionSourceUsers?.TryAdd(streamsObject.UserId, 0);
            }
            else
            {
                Interlocked.Increment(ref streamSummary.SourceOther);
                users?.OtherSourceUsers?.TryAdd(streamsObject.UserId, 0);
            }

            return streamSummary;
        }

        /// <summary>
        /// Created fresh for each call to AnalyzeStreamsMarketDataFileAsync and shared by all its
        /// concurrent line handlers; UsersPerPlaylist maps a playlist URI to that playlist's own
        /// user-id set.
        /// </summary>
        private class SpotifyAnalyticsUniqueUsers
        {
            public ConcurrentDictionary<string, ConcurrentDictionary<string, byte>> UsersPerPlaylist { get; set; }
            public ConcurrentDictionary<string, byte> AllUsers { get; set; }
            public ConcurrentDictionary<string, byte> PlaylistSourceUsers { get; set; }
            public ConcurrentDictionary<string, byte> SearchSourceUsers { get; set; }
            public ConcurrentDictionary<string, byte> ArtistSourceUsers { get; set; }
            public ConcurrentDictionary<string, byte> AlbumSourceUsers { get; set; }
            public ConcurrentDictionary<string, byte> OtherSourceUsers { get; set; }
            public ConcurrentDictionary<string, byte> CollectionSourceUsers { get; set; }
            public ConcurrentDictionary<string, byte> DesktopDeviceUsers { get; set; }
            public ConcurrentDictionary<string, byte> MobileDeviceUsers { get; set; }
            public ConcurrentDictionary<string, byte> TabletDeviceUsers { get; set; }
        }
    }
}
