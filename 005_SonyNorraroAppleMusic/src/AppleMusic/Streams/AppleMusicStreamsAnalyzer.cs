/*
 * Aggregates one gzip-compressed, tab-separated stream report into per-storefront statistics. The
 * file is decompressed and parsed row by row through CsvHelper using the registered positional
 * maps. A storefront's AppleMusicStreamAnalysis is created when its first row appears. Each row
 * then increments counters and adds the user id to user collections by stream source, by container
 * type and, for playlists, by sub-type and playlist id. The method returns one entry per
 * storefront seen, and writes progress to the console every 10000 rows.
 */
namespace Sony.Norraro.AppleMusic.Streams
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.IO.Compression;
    using System.Linq;
    using System.Threading.Tasks;
    using CsvHelper;
    using CsvHelper.Configuration;

    public class AppleMusicStreamsAnalyzer
    {
        /// <summary>
        /// Static, so progress writes from several analyzer instances running at once cannot
        /// interleave their cursor moves.
        /// </summary>
        private static readonly object _ConsoleWriterLock = new object();

        private readonly Configuration _csvConfiguration;

        /// <summary>
        /// Sub-types 2, 3 and 4 count as other playlists for ContainerOtherPlaylistsUsers; in
        /// IncrementContainerSubTypeCount these are the editorial, artist and curator playlist
        /// counters.
        /// </summary>
        private readonly List<int> _otherPlaylistsContainerSubTypes = new List<int>
        {
            2,
            3,
            4
        };

        public AppleMusicStreamsAnalyzer()
        {
            // The header row is consumed rather than treated as data, and fields are split on
            // tabs. Setting MissingFieldFound to null stops CsvHelper from throwing when a row has
            // fewer fields than a mapped index needs.
            _csvConfiguration = new Configuration()
            {
                HasHeaderRecord = true,
                Delimiter = "\t",
                MissingFieldFound = null
            };
            // With both maps registered, GetRecords reads fields by the positions set in the maps
            // rather than by header names.
            _csvConfiguration.RegisterClassMap<AppleMusicContentMap>();
            _csvConfiguration.RegisterClassMap<AppleMusicStreamMap>();
        }

        public async Task<List<AppleMusicStreamAnalysis>> AnalyzeStreamFileAsync(string streamFilePath)
        {
            var resultsByStorefront = new Dictionary<string, AppleMusicStreamAnalysis>();
            using (var fileStream = File.OpenRead(streamFilePath))
            using (var gzipStream = new GZipStream(fileStream, CompressionMode.Decompress))
            using (var reader = new StreamReader(gzipStream))
            using (var csvReader = new CsvReader(reader, _csvConfiguration))
            {
                Console.WriteLine("Begin reading csv data from " + streamFilePath);
                // GetRecords is lazy: nothing is parsed at this point, so the message that follows
                // prints before any row is read, and parse errors surface inside the loop below.
                var records = csvReader.GetRecords<AppleMusicStream>();
                Console.WriteLine("Done reading csv data from " + streamFilePath);
                long rowCount = 0;
                Console.WriteLine("Begin calculating numbers from " + streamFilePath);
                foreach (var row in records)
                {
                    // The check runs before the increment, so the console shows 0, 10000, 20000
                    // and so on, each one printed when the row after that many rows is reached.
                    if (rowCount % 10000 == 0)
                    {
                        WritePositionToConsole(rowCount);
                    }

                    rowCount++;
                    var storefront = row.Storefront;
                    // Storefront text is used as the key exactly as read, so each distinct value
                    // gets its own analysis entry.
                    if (!resultsByStorefront.ContainsKey(storefront))
                    {
                        resultsByStorefront.Add(storefront, new AppleMusicStreamAnalysis
                        {
                            Storefront = storefront
                        });
                    }
                    var summary = resultsByStorefront[storefront].StorefrontSummary;
                    var unique = resultsByStorefront[storefront].UniqueUsers;
                    summary.TotalStreams++;
                    var userId = row.AnonymizedPersonID;
                    unique.AllUsers.Add(userId);
                    // Every row counts in TotalStreams and AllUsers; a source value outside 0 to 4
                    // adds to no source counter.
                    if (row.SourceOfStream == 0)
                    {
                        summary.SourceOtherStreams++;
                        unique.SourceOtherUsers.Add(userId);
                    }
                    else if (row.SourceOfStream == 1)
                    {
                        summary.SourceLibraryStreams++;
                        unique.SourceLibraryUsers.Add(userId);
                    }
                    else if (row.SourceOfStream == 2)
                    {
                        summary.SourceSearchStreams++;
                        unique.SourceSearchUsers.Add(userId);
                    }
                    else if (row.SourceOfStream == 3)
                    {
                        summary.SourceDiscoveryStreams++;
                        unique.SourceDiscoveryUsers.Add(userId);
                    }
                    else if (row.SourceOfStream == 4)
                    {
                        summary.SourceMusicKitStreams++;
                        unique.SourceDiscoveryUsers.Add(userId);
                    }

                    // Container types outside 0 to 3 likewise count only in the totals above.
                    if (row.ContainerType == 0)
                    {
                        summary.ContainerNoneStreams++;
                        unique.ContainerNoneUsers.Add(userId);
                    }
                    else if (row.ContainerType == 1)
                    {
                        summary.ContainerRadioStreams++;
                        unique.ContainerRadioUsers.Add(userId);
                    }
                    else if (row.ContainerType == 2)
                    {
                        summary.ContainerPlaylistStreams++;
                        unique.ContainerPlaylistUsers.Add(userId);
                        // Sub-type and per-playlist figures are recorded only for playlist rows
                        // (ContainerType 2); a sub-type on any other container type is not
                        // counted.
                        if (IsOtherPlaylistType(row.ContainerSubType))
                        {
                            unique.ContainerOtherPlaylistsUsers.Add(userId);
                        }

                        IncrementContainerSubTypeCount(row, summary);
                        var containerId = row.ContainerID;
                        // Rows with an empty or whitespace ContainerID still count toward the
                        // playlist totals above but create no per-playlist entry.
                        if (!string.IsNullOrWhiteSpace(row.ContainerID))
                        {
                            if (!resultsByStorefront[storefront].Playlist.ContainsKey(containerId))
                            {
                                resultsByStorefront[storefront].Playlist.Add(containerId,
                                    new AppleMusicPlaylistAnalysis());
                            }

                            resultsByStorefront[storefront].Playlist[containerId].TotalStreams++;
                            resultsByStorefront[storefront].Playlist[containerId].Users.Add(row.AnonymizedPersonID);
                        }
                    }
                    else if (row.ContainerType == 3)
                    {
                        summary.ContainerAlbumStreams++;
                        unique.ContainerAlbumUsers.Add(userId);
                    }
                }
                 
                Console.WriteLine("Done calculating numbers from " + streamFilePath);
            }
            Console.WriteLine("Done reading " + streamFilePath);

            return resultsByStorefront.Values.ToList();
        }

        /// <summary>
        /// A missing sub-type never counts as an other playlist.
        /// </summary>
        private bool IsOtherPlaylistType(int? rowContainerSubType)
        {
            return rowContainerSubType.HasValue && _otherPlaylistsContainerSubTypes.Contains(rowContainerSubType.Value);
        }

        /// <summary>
        /// Increments exactly one sub-type counter per playlist row; a null sub-type and any value
        /// outside 1 to 8 both go to ContainerSubTypeNonApplicable.
        /// </summary>
        private static void IncrementContainerSubTypeCount(AppleMusicStream row, AppleMusicStorefrontAnalysis summary)
        {
            if (!row.ContainerSubType.HasValue)
            {
                summary.ContainerSubTypeNonApplicable++;
                return;
            }

            switch (row.ContainerSubType)
            {
                case 1:
                    summary.ContainerSubTypePrivateUserPlaylist++;
                    break;
                case 2:
                    summary.ContainerSubTypeEditorialPlaylist++;
                    break;
                case 3:
                    summary.ContainerSubTypeArtistPlaylist++;
                    break;
                case 4:
                    summary.ContainerSubTypeCuratorPlaylist++;
                    break;
                case 5:
                    summary.ContainerSubTypeSeeded++;
                    break;
                case 6:
                    summary.ContainerSubTypeFormatStation++;
                    break;
                case 7:
                    summary.ContainerSubTypeEditorialStation++;
                    break;
                case 8:
                    summary.ContainerSubTypePersonalMixPlaylist++;
                    break;
                default:
                    summary.ContainerSubTypeNonApplicable++;
                    break;
            }
        }

        /// <summary>
        /// Rewrites the current console line with the row count by blanking it, returning the
        /// cursor to column 0, and writing the number. All of this happens under the shared lock.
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

        private static void ClearCurrentConsoleLine()
        {
            var currentLineCursor = Console.CursorTop;
            Console.SetCursorPosition(0, Console.CursorTop);
            // Writing WindowWidth spaces can move the cursor onto the next line, so the saved row
            // is restored afterwards.
            Console.Write(new string(' ', Console.WindowWidth));
            Console.SetCursorPosition(0, currentLineCursor);
        }
    }
}
