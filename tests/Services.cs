using System;
using Couchbase;
using PetaPoco;
using Sony.Norraro.Applications;
using Sony.Norraro.Contracts;
using Sony.Norraro.Contracts.Entities;
using Sony.Norraro.Contracts.Entities.Buzz;
using Sony.Norraro.Core.LastModified;
using Sony.Norraro.DistributedCaching;
using Sony.Norraro.ErrorLogging;
using StackExchange.Redis;

namespace Norraro.Tests
{
    public static class Services
    {
        private static readonly Lazy<IDatabase> _redis = new Lazy<IDatabase>(() => ConnectionMultiplexer.Connect("localhost").GetDatabase());

        static Services()
        {
            Mappers.Register(typeof(Application), new NorraroMapper());
            Mappers.Register(typeof(BuzzUser), new NorraroMapper());
        }

        public static DistributedCacheHandler NewCache() => new DistributedCacheHandler(Guid.NewGuid().ToString("N") + ":", new CouchbaseClient());

        public static LastModifiedManager LastModified() => new LastModifiedManager(new LastModifiedFactory(ErrorLoggingManager.Instance, _redis.Value));

        public static ApplicationInstanceManager Applications() => new ApplicationInstanceManager(new ApplicationFactory(), NewCache(), LastModified());
    }
}
