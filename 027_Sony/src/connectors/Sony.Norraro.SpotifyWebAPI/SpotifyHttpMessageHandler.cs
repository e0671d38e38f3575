using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;

namespace Sony.Norraro.SpotifyWebAPI
{
    public class SpotifyHttpMessageHandler : DelegatingHandler
    {
        // The Spotify API seems to send this header without its required value
        // Which causes a strict .NET framework validator to throw an exception
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            var response = await base.SendAsync(request, cancellationToken);

            if (response.Headers.Contains("ETag") && response.Headers.ETag == null)
            {
                if (response.Headers.TryGetValues("ETag", out var originalValues))
                {
                    var originalValue = originalValues.FirstOrDefault();

                    if (originalValue != null)
                    {
                        var value = originalValue.Replace("%22", "\"");
                        response.Headers.ETag = new EntityTagHeaderValue(value);
                    }
                }
            }

            return response;
        }
    }
}
