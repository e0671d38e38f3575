// Stands in for CacheCow.Common.ICacheStore of CacheCow 2.x: where the CachingHandler keeps responses.
using System;
using System.Net.Http;
using System.Threading.Tasks;

namespace CacheCow.Common
{
    public interface ICacheStore : IDisposable
    {
        Task<HttpResponseMessage> GetValueAsync(CacheKey key);

        Task AddOrUpdateAsync(CacheKey key, HttpResponseMessage response);

        Task<bool> TryRemoveAsync(CacheKey key);

        Task ClearAsync();
    }
}
