// Stands in for CacheCow.Common IHttpMessageSerializerAsync of CacheCow 2.x: turns a response into bytes and back.
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;

namespace CacheCow.Common
{
    public interface IHttpMessageSerializerAsync
    {
        Task SerializeAsync(HttpResponseMessage response, Stream stream);

        Task<HttpResponseMessage> DeserializeToResponseAsync(Stream stream);
    }
}
