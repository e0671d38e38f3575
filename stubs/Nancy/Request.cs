// Stands in for Nancy 1.x: Request, Url, RequestHeaders, HttpFile, Nancy.IO.RequestStream and Nancy.Helpers.HttpUtility.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Nancy.Helpers;
using Nancy.IO;

namespace Nancy
{
    public class Request
    {
        private readonly List<HttpFile> files = new List<HttpFile>();

        public Request(string method, Url url, RequestStream body = null, IDictionary<string, IEnumerable<string>> headers = null, string ip = null, string protocolVersion = null)
        {
            // In this stub a null method becomes GET and a null url becomes a default Url, unlike
            // Nancy, whose Request constructor throws when the method is empty or the url is null.
            Method = method?.ToUpperInvariant() ?? "GET";
            Url = url ?? new Url();
            Body = body ?? new RequestStream(new MemoryStream());
            Headers = new RequestHeaders(headers ?? new Dictionary<string, IEnumerable<string>>());
            UserHostAddress = ip;
            ProtocolVersion = protocolVersion ?? "HTTP/1.1";
            Query = HttpUtility.ParseQueryString(Url.Query);
            Form = new DynamicDictionary();
            var contentType = Headers.ContentType ?? string.Empty;
            if (contentType.StartsWith("application/x-www-form-urlencoded", StringComparison.OrdinalIgnoreCase))
                Form = HttpUtility.ParseQueryString(ReadBody(Encoding.UTF8));
            else if (contentType.StartsWith("multipart/form-data", StringComparison.OrdinalIgnoreCase))
                ParseMultipart(contentType);
        }

        public string Method { get; }
        public Url Url { get; }
        public string Path => Url.Path;
        public RequestStream Body { get; }
        public RequestHeaders Headers { get; }
        public string UserHostAddress { get; }
        public string ProtocolVersion { get; }
        public dynamic Query { get; set; }
        public dynamic Form { get; set; }
        public IEnumerable<HttpFile> Files => files;

        internal string ReadBody(Encoding encoding)
        {
            Body.Position = 0;
            var text = new StreamReader(Body, encoding, false, 4096, true).ReadToEnd();
            Body.Position = 0;
            return text;
        }

        private void ParseMultipart(string contentType)
        {
            var boundary = contentType.Split(';').Select(p => p.Trim()).FirstOrDefault(p => p.StartsWith("boundary=", StringComparison.OrdinalIgnoreCase))?.Substring(9).Trim('"');
            if (string.IsNullOrEmpty(boundary)) return;
            var latin1 = Encoding.GetEncoding(28591);
            var form = new DynamicDictionary();
            foreach (var part in ReadBody(latin1).Split(new[] { "--" + boundary }, StringSplitOptions.None).Skip(1))
            {
                var split = part.IndexOf("\r\n\r\n", StringComparison.Ordinal);
                if (split < 0) continue;
                var head = part.Substring(0, split).Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
                var content = part.Substring(split + 4);
                if (content.EndsWith("\r\n")) content = content.Substring(0, content.Length - 2);
                var disposition = head.FirstOrDefault(h => h.StartsWith("Content-Disposition:", StringComparison.OrdinalIgnoreCase)) ?? string.Empty;
                string Attr(string n) => disposition.Split(';').Select(p => p.Trim()).Where(p => p.StartsWith(n + "=", StringComparison.OrdinalIgnoreCase)).Select(p => p.Substring(n.Length + 1).Trim('"')).FirstOrDefault();
                var name = Attr("name");
                var fileName = Attr("filename");
                if (fileName == null)
                {
                    if (name != null) form.Add(name, Encoding.UTF8.GetString(latin1.GetBytes(content)));
                    continue;
                }
                var type = head.FirstOrDefault(h => h.StartsWith("Content-Type:", StringComparison.OrdinalIgnoreCase))?.Substring(13).Trim();
                files.Add(new HttpFile(type, fileName, new MemoryStream(latin1.GetBytes(content)), name));
            }
            Form = form;
        }
    }

    public class Url
    {
        public string Scheme { get; set; } = "http";
        public string HostName { get; set; } = "localhost";
        public int? Port { get; set; }
        public string BasePath { get; set; } = string.Empty;
        public string Path { get; set; } = "/";
        public string Query { get; set; } = string.Empty;

        public override string ToString()
        {
            var port = Port == null || (Scheme == "http" && Port == 80) || (Scheme == "https" && Port == 443) ? string.Empty : ":" + Port;
            var query = string.IsNullOrEmpty(Query) ? string.Empty : Query.StartsWith("?") ? Query : "?" + Query;
            return Scheme + "://" + HostName + port + BasePath + Path + query;
        }
    }

    public class RequestHeaders
    {
        private readonly Dictionary<string, IEnumerable<string>> headers;

        public RequestHeaders(IDictionary<string, IEnumerable<string>> headers)
        {
            this.headers = new Dictionary<string, IEnumerable<string>>(headers, StringComparer.OrdinalIgnoreCase);
        }

        public IEnumerable<string> Keys => headers.Keys;

        public IEnumerable<string> this[string name] => headers.TryGetValue(name, out var v) ? v : Enumerable.Empty<string>();

        public string ContentType => this["Content-Type"].FirstOrDefault();
    }

    public class HttpFile
    {
        public HttpFile(string contentType, string name, Stream value, string key)
        {
            ContentType = contentType;
            Name = name;
            Value = value;
            Key = key;
        }

        public string ContentType { get; }
        public string Name { get; }
        public string Key { get; }
        public Stream Value { get; }
    }
}

namespace Nancy.IO
{
    public class RequestStream : Stream
    {
        private readonly Stream inner;

        /// <summary>
        /// The given stream is wrapped and passed through as is. Nancy's RequestStream can also
        /// move a large body into a temporary file, which this stub never does.
        /// </summary>
        public RequestStream(Stream inner) { this.inner = inner; }

        public override bool CanRead => inner.CanRead;
        public override bool CanSeek => inner.CanSeek;
        public override bool CanWrite => inner.CanWrite;
        public override long Length => inner.Length;
        public override long Position { get => inner.Position; set => inner.Position = value; }
        public override void Flush() => inner.Flush();
        public override int Read(byte[] buffer, int offset, int count) => inner.Read(buffer, offset, count);
        public override long Seek(long offset, SeekOrigin origin) => inner.Seek(offset, origin);
        public override void SetLength(long value) => inner.SetLength(value);
        public override void Write(byte[] buffer, int offset, int count) => inner.Write(buffer, offset, count);
        protected override void Dispose(bool disposing) { if (disposing) inner.Dispose(); base.Dispose(disposing); }
    }
}

namespace Nancy.Helpers
{
    public static class HttpUtility
    {
        public static string UrlDecode(string s) => s == null ? null : Uri.UnescapeDataString(s.Replace('+', ' '));

        public static DynamicDictionary ParseQueryString(string query)
        {
            var result = new DynamicDictionary();
            foreach (var pair in (query ?? string.Empty).TrimStart('?').Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var i = pair.IndexOf('=');
                var key = UrlDecode(i < 0 ? pair : pair.Substring(0, i));
                if (key.Length > 0) result.Add(key, i < 0 ? string.Empty : UrlDecode(pair.Substring(i + 1)));
            }
            return result;
        }
    }
}
