/*
 * Reads channel rows from the read-only repository instance. It bulk-inserts new channels and
 * channel statistics through the writable instance, with each call awaited on its own.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using PetaPoco.Business;

namespace Sony.Norraro.YouTube.Channels
{
    public class YouTubeChannelManager
    {
        public List<YouTubeChannel> GetChannels()
        {
            return PetaPocoRepository.ReadOnlyInstance.Fetch<YouTubeChannel>();
        }

        public async Task AddChannelsAsync(IEnumerable<YouTubeChannel> channels)
        {
            await PetaPocoRepository.Instance.BulkInsertAsync(channels);
        }

        public async Task AddChannelStatisticsAsync(IEnumerable<YouTubeChannelStatistics> channelStatistics)
        {
            await PetaPocoRepository.Instance.BulkInsertAsync(channelStatistics);
        }
    }
}
