/*
 * Delegating handler that appends the configured key as a key query parameter to each outgoing
 * request URI, joined with ? when the URI has no query and with & when it does. With a null or
 * empty key, requests pass through unchanged.
 */
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace Sony.Norraro.Utility
{
    public class ApiKeyHttpClientHandler : DelegatingHandler
    {
        private readonly string _key;

        public ApiKeyHttpClientHandler(string key)
        {
            _key = key;
        }

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            if (!string.IsNullOrEmpty(_key))
            {
                var separator = string.IsNullOrEmpty(request.RequestUri.Query) ? "?" : "&";
                request.RequestUri = new Uri(request.RequestUri.AbsoluteUri + separator + "key=" + Uri.EscapeDataString(_key));
            }
            return base.SendAsync(request, cancellationToken);
        }
    }
}
