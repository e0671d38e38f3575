/*
 * Imports YouTube channel and video data in one run. Channel IDs come from the channel manager,
 * are resolved through the YouTube API in batches, and then get one statistics row per channel for
 * the current UTC day. Each resolved channel's videos are fetched from a single playlist and saved
 * along with their statistics, with their IDs collected in a shared set. Any other stored video
 * not in that set then gets its statistics refreshed, so every known video is meant to receive a
 * statistics row for the day.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ConcurrentCollections;
using MoreLinq;
using NLog;
using Sony.Norraro.Utility.Extensions;
using Sony.Norraro.YouTube.Api;
using Sony.Norraro.YouTube.Channels;
using Sony.Norraro.YouTube.Videos;

namespace Sony.Norraro.Tasks.Tasks.Youtube
{
    public class ImportYouTubeVideosFromChannelsTask : IScheduledTask
    {
        private readonly YouTubeApi _youtubeApi;
        private readonly YouTubeChannelManager _youTubeChannelManager;
        private readonly NLog.Logger _logger;
        private readonly YouTubeVideoManager _youTubeVideosManager;

        public ImportYouTubeVideosFromChannelsTask(YouTubeApi youtubeApi,
                                                   YouTubeChannelManager youTubeChannelManager,
                                                   YouTubeVideoManager youTubeVideosManager)
        {
            _youtubeApi = youtubeApi;
            _youTubeChannelManager = youTubeChannelManager;
            _youTubeVideosManager = youTubeVideosManager;
            // All messages from this task go to the named logger rather than one derived from the
            // class.
            _logger = LogManager.GetLogger("ImportYouTubeVideosFromChannels");
        }

        public async Task<ScheduledTaskLog> ExecuteAsync(Guid scheduledTaskLogId)
        {
            _logger.Info("Importing youtube channels and videos and stats");

            var allChannels = _youTubeChannelManager.GetChannels();
            _logger.Info($"Doing import for {allChannels.Count} channels");

            var channelsFromApi = await GetChannelsFromApi(allChannels);

            _logger.Info($"Saving stats for {channelsFromApi.Count()} channels from YouTube API");

            await SaveChannelStats(channelsFromApi);

            _logger.Info("Importing videos from channels...");

            var savedVideoIds = new ConcurrentHashSet<string>();
            // The set is concurrent because the per-channel lambdas may run at the same time. The
            // value 5 is passed to ForEachAsync along with each channel.
            await channelsFromApi.ForEachAsync(5, async channel =>
            {
                try
                {
                    var videos = await GetVideosForChannel(channel);
                    await SaveVideosForChannel(channel, videos);
                    await SaveVideoStats(videos);
                    videos.ForEach(v => savedVideoIds.Add(v.id));
                    _logger.Info($"Saved {videos.Count()} stats and videos for channel \"{channel.snippet?.title}\"");
                }
                catch (Exception e)
                {
                    _logger.Error(e, $"Error when getting videos for channel with ID {channel.id}");
                }
            });

            // The stored list is read after the channel loop, so it includes videos saved during
            // this run; those are then removed by their IDs.
            var allVideos = _youTubeVideosManager.GetVideos();
            await ImportVideoStats(allVideos, savedVideoIds);

            return null;
        }

        private async Task ImportVideoStats(List<YouTubeVideo> videos, ConcurrentHashSet<string> savedVideoIds)
        {
            // Except drops IDs already saved this run and also removes duplicates. Batch then
            // splits the rest into chunks of at most 2500, so 6000 IDs become three API calls of
            // 2500, 2500 and 1000.
            var batches = videos.Select(v => v.Id).Except(savedVideoIds).Batch(2500);
            foreach (var batch in batches)
            {
                var videosFromApi = await _youtubeApi.GetAllVideosAsync(batch.ToList());
                await SaveVideoStats(videosFromApi);
            }
        }

        private async Task SaveVideoStats(IEnumerable<FullVideoItem> videos)
        {
            var videoStats = videos.Select(v => new YouTubeVideoStatistics
            {
                VideoId = v.id,
                Date = DateTime.UtcNow.Date,
                Views = v.statistics.viewCount,
                Likes = v.statistics.likeCount,
                Dislikes = v.statistics.dislikeCount,
                Comments = v.statistics.commentCount,
                Favorites = v.statistics.favoriteCount
            });
            await _youTubeVideosManager.AddVideoStatisticsAsync(videoStats);
        }

        private async Task SaveVideosForChannel(ChannelItem channel, IEnumerable<FullVideoItem> videos)
        {
            // If the channel has no videos, nothing is saved for it.
            if (videos.IsNullOrEmpty())
            {
                return;
            }

            var videosToSave = videos.Select(v => new YouTubeVideo(v)).ToList();
            await _youTubeVideosManager.AddVideosAsync(videosToSave);
        }

        private async Task<IEnumerable<FullVideoItem>> GetVideosForChannel(ChannelItem channel)
        {
            var sections = await _youtubeApi.GetChannelSectionsAsync(channel.id);
            // Picks the first channel section whose title equals "Music Videos", ignoring case,
            // and takes that section's first playlist. The null-conditional chain yields null if
            // sections, items, contentDetails or playlists are missing.
            var playlistId = sections
                             ?.items?.FirstOrDefault(
                                 i => !string.IsNullOrWhiteSpace(i?.snippet?.title) &&
                                      i.snippet.title.Equals("Music Videos", StringComparison.InvariantCultureIgnoreCase))
                             ?.contentDetails?.playlists?.FirstOrDefault();

            // If no such playlist is found, the channel's uploads playlist is used instead. That
            // value is also null when the channel has no contentDetails.
            if (string.IsNullOrWhiteSpace(playlistId))
            {
                playlistId = channel.contentDetails?.relatedPlaylists.uploads;
            }

            var videoItems = await _youtubeApi.GetAllPlaylistItemsAsync(playlistId);

            // Playlist items carry only video IDs, so a second call fetches the full video items
            // with their statistics.
            var videos = await _youtubeApi.GetAllVideosAsync(videoItems.Select(v => v.snippet.resourceId.videoId).ToList());
            return videos;
        }

        private async Task SaveChannelStats(IEnumerable<ChannelItem> channelsFromApi)
        {
            var channelStats = channelsFromApi.Select(c => new YouTubeChannelStatistics
            {
                ChannelId = c.id,
                Date = DateTime.UtcNow.Date,
                Comments = c.statistics.commentCount,
                Videos = c.statistics.videoCount,
                Views = c.statistics.viewCount,
                Subscribers = c.statistics.subscriberCount,
                HiddenSubscribers = c.statistics.hiddenSubscriberCount
            });
            await _youTubeChannelManager.AddChannelStatisticsAsync(channelStats);
        }

        private async Task<IEnumerable<ChannelItem>> GetChannelsFromApi(IEnumerable<YouTubeChannel> allChannels)
        {
            var channelsFromApi = new ConcurrentBag<ChannelItem>();
            // Channel IDs go to the API 50 per request, so 120 channels become batches of 50, 50
            // and 20.
            var batches = allChannels.Select(c => c.Id).Batch(50).ToList();
            await batches.ForEachAsync(5, async batch =>
            {
                try
                {
                    var channels = await _youtubeApi.GetChannelsAsync(batch.ToList());
                    channels?.items.ForEach(channel => { channelsFromApi.Add(channel); });
                }
                catch (Exception e)
                {
                    _logger.Error(e, "Error in fetching channels");
                }
            });

            return channelsFromApi;
        }
    }
}
