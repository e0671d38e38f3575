/*
 * Reads all stored videos from the read-only repository and bulk inserts videos or statistics
 * through the writable one. The repository's BulkInsertAsync adds ON DUPLICATE KEY UPDATE by
 * default, so rows whose keys already exist are overwritten rather than rejected.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using PetaPoco.Business;

namespace Sony.Norraro.YouTube.Videos
{
    public class YouTubeVideoManager
    {
        public List<YouTubeVideo> GetVideos()
        {
            return PetaPocoRepository.ReadOnlyInstance.Fetch<YouTubeVideo>();
        }

        public async Task AddVideosAsync(IEnumerable<YouTubeVideo> videos)
        {
            await PetaPocoRepository.Instance.BulkInsertAsync(videos);
        }

        public async Task AddVideoStatisticsAsync(IEnumerable<YouTubeVideoStatistics> videoStatistics)
        {
            await PetaPocoRepository.Instance.BulkInsertAsync(videoStatistics);
        }
    }
}
