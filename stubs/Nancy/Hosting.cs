// Stands in for Nancy.Hosting.Self 1.x: NancyHost serving a bootstrapper over System.Net.HttpListener.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Nancy.Bootstrapper;
using Nancy.IO;

namespace Nancy.Hosting.Self
{
    public class HostConfiguration
    {
        /// <summary>
        /// Only the localhost rewrite can be configured here. The real self host's configuration
        /// also covers URL reservations, chunked encoding and a callback for unhandled exceptions,
        /// and none of these exist in this stub.
        /// </summary>
        public bool RewriteLocalhost { get; set; } = true;
    }

    public class NancyHost : IDisposable
    {
        private readonly INancyBootstrapper bootstrapper;
        private readonly HostConfiguration configuration;
        private readonly Uri[] baseUris;
        private HttpListener listener;
        private INancyEngine engine;

        public NancyHost(INancyBootstrapper bootstrapper, params Uri[] baseUris) : this(bootstrapper, new HostConfiguration(), baseUris) { }

        public NancyHost(INancyBootstrapper bootstrapper, HostConfiguration configuration, params Uri[] baseUris)
        {
            if (baseUris == null || baseUris.Length == 0) throw new ArgumentException("At least one base URI is needed.", nameof(baseUris));
            this.bootstrapper = bootstrapper ?? throw new ArgumentNullException(nameof(bootstrapper));
            this.configuration = configuration ?? new HostConfiguration();
            this.baseUris = baseUris;
        }

        public void Start()
        {
            bootstrapper.Initialise();
            engine = bootstrapper.GetEngine();
            listener = new HttpListener();
            foreach (var uri in baseUris)
            {
                var host = configuration.RewriteLocalhost && uri.IsLoopback && uri.Host == "localhost" ? "+" : uri.Host;
                listener.Prefixes.Add(uri.Scheme + "://" + host + ":" + uri.Port + "/" + uri.AbsolutePath.Trim('/') + (uri.AbsolutePath.Trim('/').Length > 0 ? "/" : string.Empty));
            }
            listener.Start();
            var current = listener;
            Task.Run(() => Listen(current));
        }

        public void Stop()
        {
            var current = listener;
            listener = null;
            if (current == null) return;
            try { current.Stop(); current.Close(); } catch (ObjectDisposedException) { }
        }

        public void Dispose()
        {
            Stop();
            bootstrapper.Dispose();
        }

        private async Task Listen(HttpListener current)
        {
            while (current.IsListening)
            {
                HttpListenerContext context;
                try { context = await current.GetContextAsync().ConfigureAwait(false); }
                catch (Exception) when (current.IsListening) { continue; }
                catch (Exception) { return; }
                _ = Task.Run(() => Process(context));
            }
        }

        private async Task Process(HttpListenerContext http)
        {
            var response = http.Response;
            try
            {
                using (var context = await engine.HandleRequest(ToRequest(http.Request)).ConfigureAwait(false))
                {
                    var nancy = context.Response ?? new Response { StatusCode = HttpStatusCode.NotFound };
                    var body = new MemoryStream();
                    nancy.Contents?.Invoke(body);
                    response.StatusCode = (int)nancy.StatusCode;
                    if (!string.IsNullOrEmpty(nancy.ReasonPhrase))
                        response.StatusDescription = new string(nancy.ReasonPhrase.Select(c => char.IsControl(c) ? ' ' : c).Take(512).ToArray());
                    foreach (var header in nancy.Headers)
                    {
                        try { response.AddHeader(header.Key, header.Value); } catch (ArgumentException) { }
                    }
                    if (nancy.ContentType != null) response.ContentType = nancy.ContentType;
                    var noBody = http.Request.HttpMethod == "HEAD" || nancy.StatusCode == HttpStatusCode.NoContent || nancy.StatusCode == HttpStatusCode.NotModified;
                    if (!noBody)
                    {
                        // The whole body is buffered and sent with a Content-Length header. The
                        // real self host sends it chunked unless AllowChunkedEncoding is turned
                        // off.
                        response.ContentLength64 = body.Length;
                        body.Position = 0;
                        body.CopyTo(response.OutputStream);
                    }
                }
            }
            catch (Exception)
            {
                try { response.StatusCode = 500; } catch (InvalidOperationException) { }
            }
            finally
            {
                try { response.Close(); } catch (Exception) { }
            }
        }

        private Request ToRequest(HttpListenerRequest request)
        {
            var absolutePath = request.Url.AbsolutePath;
            var baseUri = baseUris
                .Where(b => absolutePath.StartsWith(b.AbsolutePath.TrimEnd('/'), StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(b => b.AbsolutePath.Length).FirstOrDefault() ?? baseUris[0];
            var basePath = baseUri.AbsolutePath.TrimEnd('/');
            var path = absolutePath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase) ? absolutePath.Substring(basePath.Length) : absolutePath;
            var url = new Url
            {
                Scheme = request.Url.Scheme,
                HostName = request.Url.Host,
                Port = request.Url.Port,
                BasePath = basePath,
                Path = path.Length == 0 ? "/" : path,
                Query = request.Url.Query
            };
            var body = new MemoryStream();
            if (request.HasEntityBody) request.InputStream.CopyTo(body);
            body.Position = 0;
            var headers = request.Headers.AllKeys.ToDictionary(k => k, k => (IEnumerable<string>)new[] { request.Headers[k] }, StringComparer.OrdinalIgnoreCase);
            return new Request(request.HttpMethod, url, new RequestStream(body), headers, request.RemoteEndPoint?.Address.ToString(), "HTTP/" + request.ProtocolVersion);
        }
    }
}
