/*
 * Keeps a cached list of flagged channels and adds or removes whitelist and blacklist entries in
 * the database. Each read goes through GetFlaggedChannels, which loads every flagged row of both
 * types into one shared cache entry and then filters by type. Each add or delete looks the channel
 * up through that cached list, writes through the writable repository, and then drops the cache
 * entry so that the next read reloads it.
 */
using System.Collections.Generic;
using System.Linq;
using Sony.Norraro.DistributedCaching;
using Sony.Norraro.PlaylistSynchronization.Data;

namespace Sony.Norraro.PlaylistSynchronization
{
    public class FlaggedChannelsManager
    {
        /// <summary>
        /// Holds one cache entry for all flagged channels; both flag types share the same key.
        /// </summary>
        private readonly DistributedCacheHandler _distributedCacheHandler;

        public FlaggedChannelsManager(DistributedCacheHandler distributedCacheHandler)
        {
            _distributedCacheHandler = distributedCacheHandler;
        }

        public List<string> GetWhitelistedChannels()
        {
            return GetFlaggedChannels(ChannelFlagType.Whitelist).Select(c => c.ChannelId).ToList();
        }

        public List<string> GetBlacklistedChannels()
        {
            return GetFlaggedChannels(ChannelFlagType.Blacklist).Select(c => c.ChannelId).ToList();
        }

        /// <summary>
        /// A cache miss, or a cached value that is not a List&lt;FlaggedChannel&gt;, reloads every
        /// flagged row and caches the whole list. The result is a new list that keeps only the
        /// requested flag type.
        /// </summary>
        public List<FlaggedChannel> GetFlaggedChannels(ChannelFlagType flagType)
        {
            var flaggedChannels = _distributedCacheHandler.Get(GetFlaggedCacheKey()) as List<FlaggedChannel>;
            if (flaggedChannels == null)
            {
                flaggedChannels = PetaPoco.Business.PetaPocoRepository.ReadOnlyInstance.Fetch<FlaggedChannel>();
                _distributedCacheHandler.Put(GetFlaggedCacheKey(), flaggedChannels);
            }

            return flaggedChannels.Where(c => c.FlagType == flagType).ToList();
        }

        /// <summary>
        /// Matches ids case-insensitively under the current culture, so "AbC" finds a stored "abc".
        /// Returns null if no channel of that type matches.
        /// </summary>
        private FlaggedChannel GetFlaggedChannel(string channelId, ChannelFlagType flagType)
        {
            return GetFlaggedChannels(flagType).FirstOrDefault(
                channel => channel.ChannelId.Equals(channelId, System.StringComparison.CurrentCultureIgnoreCase));
        }

        public void DeleteWhitelistedChannel(string channelId)
        {
            DeleteFlaggedChannel(channelId, ChannelFlagType.Whitelist);
        }

        public void DeleteBlacklistedChannel(string channelId)
        {
            DeleteFlaggedChannel(channelId, ChannelFlagType.Blacklist);
        }

        public void DeleteFlaggedChannel(string channelId, ChannelFlagType flagType)
        {
            var whitelistedChannel = GetFlaggedChannel(channelId, flagType);

            if (whitelistedChannel != null)
            {
                PetaPoco.Business.PetaPocoRepository.Instance.Delete<FlaggedChannel>(whitelistedChannel);
            }

            // The cache is cleared even when no row matched, so the next read always reloads from
            // the database.
            ClearCache();
        }

        public void AddWhitelistedChannel(string channelId)
        {
            AddFlaggedChannel(channelId, ChannelFlagType.Whitelist);
        }

        public void AddBlacklistedChannel(string channelId)
        {
            AddFlaggedChannel(channelId, ChannelFlagType.Blacklist);
        }

        public FlaggedChannel AddFlaggedChannel(string channelId, ChannelFlagType flagType)
        {
            FlaggedChannel whitelistedChannel = GetFlaggedChannel(channelId, flagType);

            // The same id and type is never inserted twice. The existing row is returned, and the
            // cache is left as it is.
            if (whitelistedChannel != null)
            {
                // Already flagged
                return whitelistedChannel;
            }

            // The value Insert returns is used as the new row's id, and the re-read below fetches
            // the row by that id.
            int channelIdFromDb = PetaPoco.Business.PetaPocoRepository.Instance.Insert(new FlaggedChannel { ChannelId = channelId, FlagType = flagType });
            // Clearing the cache here means the next GetFlaggedChannels call picks up the new row.
            ClearCache();

            return PetaPoco.Business.PetaPocoRepository.ReadOnlyInstance.Single<FlaggedChannel>(channelIdFromDb);
        }
        
		private string GetFlaggedCacheKey()
        {
            return "PlaylistSync_Whitelisting";
        }

        private void ClearCache()
        {
            _distributedCacheHandler.Remove(GetFlaggedCacheKey());
        }
    }
}
