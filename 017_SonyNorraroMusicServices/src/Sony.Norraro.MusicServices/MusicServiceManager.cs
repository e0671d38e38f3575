/*
 * Returns the music service list through a read-through cache. It checks the distributed cache
 * under one fixed key. On a miss it loads every row through PetaPoco's read-only repository and
 * stores the list for five hours.
 */
using Sony.Norraro.DistributedCaching;
using Sony.Norraro.MusicServices.Models;
using PetaPoco.Business;
using System;
using System.Collections.Generic;

namespace Sony.Norraro.MusicServices
{
    public class MusicServiceManager
    {
        private readonly DistributedCacheHandler _distributedCacheHandler;
        private const string _musicServicesCacheKey = "sony.norraro.musicservices";

        public MusicServiceManager(DistributedCacheHandler distributedCacheHandler)
        {
            _distributedCacheHandler = distributedCacheHandler;
        }

        public List<MusicService> GetMusicServices()
        {
            var musicServices = _distributedCacheHandler.Get(_musicServicesCacheKey) as List<MusicService>;

            // The as cast turns both a missing entry and a cached value of another type into null,
            // so either case falls through to the database.
            if(musicServices != null)
            {
                return musicServices;
            }

            musicServices = PetaPocoRepository.ReadOnlyInstance.Fetch<MusicService>();

            _distributedCacheHandler.Put(_musicServicesCacheKey, musicServices, DateTime.Now.AddHours(5));

            return musicServices;
        }
    }
}
