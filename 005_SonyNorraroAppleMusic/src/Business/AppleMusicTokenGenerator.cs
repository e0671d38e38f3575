using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using Jose;

namespace Sony.Norraro.AppleMusic
{
    public class AppleMusicTokenGenerator
    {
        private readonly string _privateKey;
        private readonly string _kid;
        private readonly string _iss;

        public AppleMusicTokenGenerator(string privateKey, string kid, string iss)
        {
            _privateKey = privateKey;
            _kid = kid;
            _iss = iss;
        }

        public string GetJwtToken()
        {
            var headers = new Dictionary<string, object>()
            {
                { "alg", "ES256" },
                { "kid", _kid }
            };

            var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            var expiration = DateTimeOffset.UtcNow.AddMonths(3).ToUnixTimeSeconds();

            var payload = new Dictionary<string, object>();
            payload.Add("iss", _iss);
            payload.Add("iat", now);
            payload.Add("exp", expiration);
            var ecdsa = CngKey.Import(Convert.FromBase64String(_privateKey), CngKeyBlobFormat.Pkcs8PrivateBlob);

            return Jose.JWT.Encode(payload, ecdsa, JwsAlgorithm.ES256, headers);
        }
    }
}
