/*
 * For one date, rolls per-playlist stream rows up into daily totals per account and market. Each
 * playlist URI gets its own INSERT ... SELECT on a fresh connection, wrapped in a MySQL retry
 * policy and run through the ForEachAsync extension with a console progress bar. ON DUPLICATE KEY
 * UPDATE overwrites existing totals, so rerunning a date refreshes rows rather than adding them. A
 * playlist whose statement still fails is logged and skipped while the others continue.
 */
using Sony.Norraro.Contracts.Entities;
using NLog;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using MySql.Data.MySqlClient;
using Sony.Norraro.Utility.ConsoleUtility;
using Sony.Norraro.Database;
using PetaPoco.Business;
using MoreLinq;
using System.Linq;
using System.Diagnostics;
using Sony.Norraro.Utility.Extensions;
using Sony.Norraro.Core.Factory;
using Sony.Norraro.Core;
using Sony.Norraro.Utility;
using Sony.Norraro.DistributedCaching;

namespace Sony.Norraro.Tasks.Tasks.Spotify.Analytics
{
    public class SpotifyAnalyticsPlaylistAggregation
    {
        private readonly Logger _logger;

        public SpotifyAnalyticsPlaylistAggregation()
        {
            _logger = LogManager.GetLogger("SpotifyStreamingAggregatedReportApi");
        }

        public async Task AggregatePlaylistStreamsAsync(List<string> playlistsToAggregate, DateTime date)
        {
            _logger.Debug($"Inserting streams into tblSpotifyAnalyticsAccountPlaylistStreamInfo for {date}");
            using (var progress = new ConsoleProgressBarCount(playlistsToAggregate.Count))
            {
                await playlistsToAggregate.ForEachAsync(10, async playlistUri => {
                    try
                    {
                        // The connection is opened inside the retried delegate, so every attempt
                        // runs on a new connection.
                        await FaultHandlingPolicy.MySqlRetryPolicyAsync.ExecuteAsync(async () =>
                        {
                            using (var conn = await DatabaseHandler.GetOpenConnectionAsync())
                            {
                                // The WHERE clause fixes the playlist, so grouping yields one row
                                // per account and country for the day. For example, three rows for
                                // account 1 in SE with Streams 5, 7 and 9 become one row with
                                // TotalStreams 21. Device and OS columns are renamed here, e.g.
                                // PersonalComputer to Desktop, CellPhone to Mobile, and summed
                                // Listeners to UniqueUsers.
                                var cmd = new MySqlCommand(@"INSERT tblSpotifyAnalyticsAccountPlaylistStreamInfo (AccountId, Market, PlaylistUri, Date, TotalStreams, DeviceDesktopStreams, DeviceTabletStreams, DeviceMobileStreams, OSAndroidStreams, OSiOSStreams, OSWindowsStreams, OSMacOSStreams, OSOtherStreams, UniqueUsers) SELECT DistributerId, CountryCode, PlaylistUri, Date, SUM(Streams), SUM(DeviceTypePersonalComputer), SUM(DeviceTypeTablet), SUM(DeviceTypeCellPhone), SUM(DeviceOsAndroid), SUM(DeviceOsIos), SUM(DeviceOsWindows), SUM(DeviceOsMac), SUM(DeviceOsOther), SUM(Listeners) FROM tblSpotifyPlaylistStream WHERE Date = @date AND PlaylistUri = @playlistUri GROUP BY DistributerId, Date, CountryCode ON DUPLICATE KEY UPDATE TotalStreams = VALUES(TotalStreams), DeviceDesktopStreams = VALUES(DeviceDesktopStreams), DeviceTabletStreams = VALUES(DeviceTabletStreams), DeviceMobileStreams = VALUES(DeviceMobileStreams), OSAndroidStreams = VALUES(OSAndroidStreams), OSiOSStreams = VALUES(OSiOSStreams), OSWindowsStreams = VALUES(OSWindowsStreams), OSMacOSStreams = VALUES(OSMacOSStreams), OSOtherStreams = VALUES(OSOtherStreams), UniqueUsers = VALUES(UniqueUsers) ", conn);
                                cmd.Parameters.AddWithValue("@date", date);
                                cmd.Parameters.AddWithValue("@PlaylistUri", playlistUri);
                                await cmd.ExecuteNonQueryAsync();
                            }
                        });
                    }
                    catch (Exception ex)
                    {
                        // Reached once the retry policy gives up. The exception is not rethrown,
                        // so the remaining playlists still run and the method completes normally.
                        _logger.Error(ex);
                    }
                }, progress);
            }
        }
    }
}
