/*
 * Serves an application's promoted tracks from the distributed cache, loading them through the
 * factory on a miss; saving writes through the factory, drops the cached entry and records a
 * last-modified date for the PromotedTrack entity type.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Sony.Norraro.Contracts.Definitions;
using Sony.Norraro.Contracts.Entities;
using Sony.Norraro.Core.LastModified;
using Sony.Norraro.DistributedCaching;

namespace Sony.Norraro.Core.PromotedTracks
{
    public class PromotedTracksManager
    {
        private readonly PromotedTracksFactory _promotedTracksFactory;
        private readonly DistributedCacheHandler _cacheHandler;
        private readonly LastModifiedManager _lastModifiedManager;

        public PromotedTracksManager(PromotedTracksFactory promotedTracksFactory, DistributedCacheHandler cacheHandler, LastModifiedManager lastModifiedManager)
        {
            _promotedTracksFactory = promotedTracksFactory;
            _cacheHandler = cacheHandler;
            _lastModifiedManager = lastModifiedManager;
        }

        public async Task<List<PromotedTrack>> GetPromotedTracksAsync(Application app)
        {
            //check cache
            var cacheKey = GetPromotedTracksCacheKey(app);

            // A cached value of another type also counts as a miss because of the as cast.
            var promotedTracks = _cacheHandler.Get(cacheKey) as List<PromotedTrack>;

            if (promotedTracks != null)
            {
                return promotedTracks;
            }

            //get from db
            promotedTracks = await _promotedTracksFactory.GetPromotedTracksAsync(app);

            // An empty list is cached too, and a later hit returns it without querying.
            _cacheHandler.Put(cacheKey, promotedTracks);

            return promotedTracks;
        }

        private static string GetPromotedTracksCacheKey(Application app)
        {
            const string key = "Norraro.PromotedTracks-1.0";

            // For application ID 7 the key is "Norraro.PromotedTracks-1.0:", the PromotedTrack
            // type's full name, then ":2:7".
            return key + ":" + typeof(PromotedTrack) + ":2:" + app.ID;
        }

        public async Task SetPromotedTracksAsync(Application app, List<PromotedTrack> tracks)
        {
            await _promotedTracksFactory.SetPromotedTracksAsync(app, tracks);

            //update cache
            var cacheKey = GetPromotedTracksCacheKey(app);
            _cacheHandler.Remove(cacheKey);

            //set last modified
            await _lastModifiedManager.SetLastModifyDateAsync(app.ID, EntityType.PromotedTrack); 
        }
  
    }
}
