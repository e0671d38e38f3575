// Stands in for CacheCow.Common.CacheKey of CacheCow 2.x: identifies a cached response by its resource and varying header values.
using System;
using System.Security.Cryptography;
using System.Text;

namespace CacheCow.Common
{
    public class CacheKey
    {
        private readonly string _key;

        public CacheKey(string resourceUri, string[] headerValues)
        {
            ResourceUri = resourceUri ?? throw new ArgumentNullException(nameof(resourceUri));
            _key = resourceUri + "-" + string.Join("-", headerValues ?? new string[0]);
            using (var sha1 = SHA1.Create())
            {
                HashBase64 = Convert.ToBase64String(sha1.ComputeHash(Encoding.UTF8.GetBytes(_key)));
            }
        }

        public string ResourceUri { get; }

        public string HashBase64 { get; }

        public override string ToString()
        {
            return _key;
        }
    }
}
