/*
 * Builds cache keys by hashing the whole URL text, including any query, with MD5. The 16-byte hash
 * encodes to a 24-character Base64 string.
 */
using Nancy;
using Nancy.LightningCache.CacheKey;

using System;
using System.Security.Cryptography;
using System.Text;

namespace Sony.Norraro.AdminAPI.Config
{
    public class UrlHashKeyGenerator : ICacheKeyGenerator
    {
        public string Get(Request request)
        {
            using (var md5 = new MD5CryptoServiceProvider())
            {
                var retVal = md5.ComputeHash(Encoding.UTF8.GetBytes(request.Url.ToString()));
                // Base64 keeps the key short and text-only; two URLs differing by one character
                // get unrelated keys.
                return Convert.ToBase64String(retVal);
            }
        }
    }
}
