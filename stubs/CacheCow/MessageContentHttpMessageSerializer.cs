// Stands in for CacheCow.Common MessageContentHttpMessageSerializer of CacheCow 2.x: a response written as raw HTTP/1.1 text and parsed back.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace CacheCow.Common
{
    public class MessageContentHttpMessageSerializer : IHttpMessageSerializerAsync
    {
        private static readonly HashSet<string> _contentHeaders = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "Allow", "Content-Disposition", "Content-Encoding", "Content-Language", "Content-Length",
            "Content-Location", "Content-MD5", "Content-Range", "Content-Type", "Expires", "Last-Modified"
        };

        private static readonly byte[] _headerEnd = { 13, 10, 13, 10 };

        public async Task SerializeAsync(HttpResponseMessage response, Stream stream)
        {
            var body = response.Content == null ? new byte[0] : await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
            var head = new StringBuilder();
            head.Append("HTTP/").Append(response.Version).Append(' ').Append((int)response.StatusCode).Append(' ').Append(response.ReasonPhrase).Append("\r\n");
            var headers = response.Headers.AsEnumerable();
            if (response.Content != null)
            {
                headers = headers.Concat(response.Content.Headers);
            }

            foreach (var header in headers)
            {
                if (header.Key.Equals("Transfer-Encoding", StringComparison.OrdinalIgnoreCase) || header.Key.Equals("Content-Length", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                foreach (var value in header.Value)
                {
                    head.Append(header.Key).Append(": ").Append(value).Append("\r\n");
                }
            }

            head.Append("Content-Length: ").Append(body.Length).Append("\r\n\r\n");
            var headBytes = Encoding.UTF8.GetBytes(head.ToString());
            await stream.WriteAsync(headBytes, 0, headBytes.Length).ConfigureAwait(false);
            await stream.WriteAsync(body, 0, body.Length).ConfigureAwait(false);
        }

        public async Task<HttpResponseMessage> DeserializeToResponseAsync(Stream stream)
        {
            var buffer = new MemoryStream();
            await stream.CopyToAsync(buffer).ConfigureAwait(false);
            var bytes = buffer.ToArray();
            var headLength = IndexOf(bytes, _headerEnd);
            if (headLength < 0)
            {
                throw new InvalidDataException("No end of headers found in the serialised HTTP response.");
            }

            var lines = Encoding.UTF8.GetString(bytes, 0, headLength).Split(new[] { "\r\n" }, StringSplitOptions.None);
            var status = lines[0].Split(new[] { ' ' }, 3);
            if (status.Length < 2 || !status[0].StartsWith("HTTP/", StringComparison.Ordinal))
            {
                throw new InvalidDataException("Bad status line in the serialised HTTP response: " + lines[0]);
            }

            var bodyStart = headLength + _headerEnd.Length;
            var body = new byte[bytes.Length - bodyStart];
            Buffer.BlockCopy(bytes, bodyStart, body, 0, body.Length);
            var response = new HttpResponseMessage((HttpStatusCode)int.Parse(status[1]))
            {
                Version = new Version(status[0].Substring(5)),
                ReasonPhrase = status.Length > 2 ? status[2] : null,
                Content = new ByteArrayContent(body)
            };

            foreach (var line in lines.Skip(1))
            {
                var colon = line.IndexOf(':');
                if (colon <= 0)
                {
                    continue;
                }

                var name = line.Substring(0, colon).Trim();
                var value = line.Substring(colon + 1).Trim();
                if (name.Equals("Content-Length", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                if (_contentHeaders.Contains(name))
                {
                    response.Content.Headers.TryAddWithoutValidation(name, value);
                }
                else
                {
                    response.Headers.TryAddWithoutValidation(name, value);
                }
            }

            return response;
        }

        private static int IndexOf(byte[] bytes, byte[] pattern)
        {
            for (var i = 0; i <= bytes.Length - pattern.Length; i++)
            {
                var j = 0;
                while (j < pattern.Length && bytes[i + j] == pattern[j])
                {
                    j++;
                }

                if (j == pattern.Length)
                {
                    return i;
                }
            }

            return -1;
        }
    }
}
