/*
 * Imports YouTube chart playlists into storage once per day. ExecuteAsync asks
 * GetPlaylistToProcess for the stored chart playlists that have no chart recorded for today. It
 * then runs ImportChartsDataAsync on each one in turn; that method fetches the playlist items and
 * their full video records, and saves the ranked chart entries, the videos and the distinct
 * channels. A failure in one playlist is logged and the loop carries on. A separate helper writes
 * playlists to a pipe-separated CSV file.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using MoreLinq;
using NLog;
using Sony.Norraro.YouTube.Api;
using Sony.Norraro.YouTube.Charts;
using Sony.Norraro.YouTube.Channels;
using Sony.Norraro.YouTube.Videos;

namespace Sony.Norraro.Tasks.Tasks.Youtube
{
    public class ImportYouTubeTopChartsTask :IScheduledTask
    {
        private readonly YouTubeApi _youtubeApi;
        private readonly YouTubeChartsManager _youTubeChartsManager;
        private readonly YouTubeVideoManager _youTubeVideoManager;
        private readonly YouTubeChannelManager _youTubeChannelManager;
        private readonly Logger _logger;

        public ImportYouTubeTopChartsTask(YouTubeApi youtubeApi, YouTubeChartsManager youTubeChartsManager, YouTubeVideoManager youTubeVideoManager, YouTubeChannelManager youTubeChannelManager)
        {
            _youtubeApi = youtubeApi;
            _youTubeChartsManager = youTubeChartsManager;
            _youTubeVideoManager = youTubeVideoManager;
            _youTubeChannelManager = youTubeChannelManager;
            _logger = LogManager.GetLogger("ImportYouTubeTopChartsTask");
        }
        /// <summary>
        /// Running again on the same day redoes only the playlists whose chart was not saved,
        /// because GetPlaylistToProcess filters on today's stored charts. The method always returns
        /// null.
        /// </summary>
        public async Task<ScheduledTaskLog> ExecuteAsync(Guid scheduledTaskLogId)
        {
            var today = DateTime.Today;

            _logger.Debug("Fetching playlists from database");

            // Find all playlists to process that haven't been processed today
            var playlistToProcess = GetPlaylistToProcess(today);
            _logger.Debug($"Found {playlistToProcess.Count} playlist to process");

            foreach (var chartPlaylist in playlistToProcess)
            {
                // The try block is inside the loop, so an exception in one playlist does not stop
                // the others from being imported.
                try
                {
                    await ImportChartsDataAsync(chartPlaylist, today);
                }
                catch (Exception e)
                {
                    _logger.Error(e);
                }
            }

            return null;
        }

        private async Task ImportChartsDataAsync(YouTubeChartPlaylist chartPlaylist, DateTime today)
        {
            var playlistId = chartPlaylist.PlaylistId;
            _logger.Debug("Begin fetching for playlist " + playlistId);
            var playlistItems = await _youtubeApi.GetAllPlaylistItemsAsync(playlistId);

            // A null result logs a warning, and nothing is saved for this playlist.
            if (playlistItems != null)
            {
                _logger.Debug($"Found {playlistItems.Count} playlist items in {playlistId}");
                var videoIds = playlistItems.Select(p => p.snippet.resourceId.videoId).ToList();
                // The join below is an inner join that keeps playlist order. Items whose video is
                // not in actualVideos are dropped, and positions are assigned after the drop. For
                // items v1, v2 and v3 with v2 missing, v1 gets position 0 and v3 gets position 1.
                var actualVideos = await _youtubeApi.GetAllVideosAsync(videoIds);

                var chartEntries = playlistItems
                    .Join(
                        actualVideos,
                        item => item.snippet.resourceId.videoId,
                        item => item.id,
                        (item, videoItem) => new { Item = item, Video = videoItem })
                    .ToList()
                    .Select((v, index) => BuildYouTubeChartEntry(v.Video, index))
                    .ToList();

                // Save the chart
                await _youTubeChartsManager.AddChartEntriesAsync(chartPlaylist.CountryCode, today, chartPlaylist.ChartType, chartEntries);

                // Save the videos
                var videos = actualVideos.Select(p => new YouTubeVideo(p));
                // Every fetched video is saved, not only the ones that matched a playlist item.
                await _youTubeVideoManager.AddVideosAsync(videos);

                // Save the channels
                var channels = actualVideos
                    .Select(p => new YouTubeChannel()
                    {
                        Id = p.snippet.channelId,
                        Title = p.snippet.channelTitle
                    })
                    .DistinctBy(p => p.Id)
                    .ToList();
                // Channels are built from each video's snippet and deduplicated by ID, so a
                // channel with several charted videos is saved once.
                await _youTubeChannelManager.AddChannelsAsync(channels);
                _logger.Debug("Done saving chart for " + playlistId);
            }
            else
            {
                _logger.Warn("Could not get playlists items for " + playlistId);
            }
        }

        /// <summary>
        /// A playlist is skipped when any chart already stored for today has the same ChartType and
        /// CountryCode.
        /// </summary>
        private List<YouTubeChartPlaylist> GetPlaylistToProcess(DateTime today)
        {
            var playlistInDatabase = _youTubeChartsManager.GetChartPlaylists();
            _logger.Debug($"Found {playlistInDatabase.Count} in database");
            var existingFetchedPlaylists = _youTubeChartsManager.GetCharts(today);
            return playlistInDatabase
                .Where(p => !existingFetchedPlaylists.Any(pi => pi.ChartType == p.ChartType && pi.CountryCode == p.CountryCode))
                .ToList();
        }

        /// <summary>
        /// Position is the zero-based index from the joined sequence, not the playlist item's own
        /// position.
        /// </summary>
        private static YouTubeChartEntry BuildYouTubeChartEntry(FullVideoItem video, int index)
        {
            return new YouTubeChartEntry()
            {
                VideoId = video.id,
                Title = video.snippet.title,
                ChannelId = video.snippet.channelId,
                ChannelTitle = video.snippet.channelTitle,
                Position = index
            };
        }

        private async Task ExportChartPlaylistsAsync(List<Playlist> allPlaylistFromChannel)
        {
            var cultureInfo = System.Globalization.CultureInfo.GetCultureInfo("sv-SE");
            // Writes one line per playlist in the form id|title|description.
            using (var saveFile = File.Open("ChartPlaylists.csv", FileMode.OpenOrCreate))
            using (var fileWriter = new StreamWriter(saveFile))
            {
                foreach (var playlist in allPlaylistFromChannel)
                {
                    var line = string.Join("|", playlist.id, playlist.snippet.title, playlist.snippet.description);
                    await fileWriter.WriteLineAsync(line);
                    
                }
            }
        }
    }

}
