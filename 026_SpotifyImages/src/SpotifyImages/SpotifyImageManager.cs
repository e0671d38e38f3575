/*
 * Keeps playlist image records in the database behind a distributed cache. Reads try the cache
 * under a key built from the playlist id and, on a miss, load the row from the read-only
 * repository and cache it. Inserts and updates go to the writable repository and then remove the
 * key, so the next read reloads the row.
 */
using PetaPoco.Business;
using Sony.Norraro.DistributedCaching;
using System.Threading.Tasks;

namespace Sony.Norraro.SpotifyImages
{
    public class SpotifyImageManager
    {
        private readonly DistributedCacheHandler _distributedCacheHandler;

        public SpotifyImageManager(DistributedCacheHandler distributedCacheHandler)
        {
            _distributedCacheHandler = distributedCacheHandler;
        }

        public void AddLocalImageData(PlaylistImageData localImageData)
        {
            PetaPocoRepository.Instance.Db.Insert(localImageData);
            ClearCache(localImageData.PlaylistId);
        }

        public void UpdateLocalImageData(PlaylistImageData localImageData)
        {
            PetaPocoRepository.Instance.Update(localImageData);
            ClearCache(localImageData.PlaylistId);
        }

        private void ClearCache(string playlistId)
        {
            _distributedCacheHandler.Remove(BuildPlaylistImageDataCacheKey(playlistId));
        }


        public async Task<PlaylistImageData> GetCachedImageDataAsync(string playlistId)
        {
            var key = BuildPlaylistImageDataCacheKey(playlistId);
            // The as cast turns both an absent entry and a value of another type into null, which
            // takes the database path.
            var playlistData = _distributedCacheHandler.Get(key) as PlaylistImageData;
            if (playlistData == null)
            {
                playlistData = PetaPocoRepository.ReadOnlyInstance.SingleOrDefault<PlaylistImageData>(playlistId);
                _distributedCacheHandler.Put(key, playlistData);
            }

            return playlistData;
        }

        private string BuildPlaylistImageDataCacheKey(string playlistId)
        {
            return "SpotifyImageManager:" + playlistId;
        }
    }
}
