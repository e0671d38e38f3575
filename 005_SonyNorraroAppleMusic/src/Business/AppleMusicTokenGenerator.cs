/*
 * Builds a signed ES256 JSON Web Token from a key id, an issuer and a base64 private key kept for
 * the generator's lifetime. Each call creates and signs a new token.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using Jose;
using Newtonsoft.Json;
using Org.BouncyCastle.Security;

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
            // The token expires three months after it is issued; iat and exp are given in Unix
            // seconds.
            var expiration = DateTimeOffset.UtcNow.AddMonths(3).ToUnixTimeSeconds();

            var payload = new Dictionary<string, object>();
            payload.Add("iss", _iss);
            payload.Add("iat", now);
            payload.Add("exp", expiration);
            var input = Base64Url.Encode(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(headers))) + "." + Base64Url.Encode(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(payload)));
            // PLAIN-ECDSA gives the raw fixed-length r and s values joined together, which ES256
            // JWS requires, rather than a DER-encoded signature.
            var signer = SignerUtilities.GetSigner("SHA-256withPLAIN-ECDSA");
            signer.Init(true, PrivateKeyFactory.CreateKey(Convert.FromBase64String(_privateKey)));
            // input is base64url text, which is all ASCII, so its character count equals its byte
            // count.
            signer.BlockUpdate(Encoding.ASCII.GetBytes(input), 0, input.Length);

            return input + "." + Base64Url.Encode(signer.GenerateSignature());
        }
    }
}
