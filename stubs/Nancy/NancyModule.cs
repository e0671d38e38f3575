// Stands in for Nancy 1.x: NancyModule with its 1.x RouteBuilder indexers, NancyContext, the Before/After/OnError pipelines and Nancy.Extensions.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Nancy.Responses;
using Nancy.Responses.Negotiation;
using Nancy.Security;
using StructureMap;

namespace Nancy
{
    public interface INancyModule
    {
        BeforePipeline Before { get; }
        NancyContext Context { get; set; }
        Request Request { get; }
        string ModulePath { get; }
    }

    public abstract class NancyModule : INancyModule
    {
        internal readonly List<ModuleRoute> Routes = new List<ModuleRoute>();

        protected NancyModule() : this(string.Empty) { }

        protected NancyModule(string modulePath)
        {
            ModulePath = modulePath ?? string.Empty;
            Before = new BeforePipeline();
            Get = new RouteBuilder("GET", this);
            Post = new RouteBuilder("POST", this);
            Put = new RouteBuilder("PUT", this);
            // Route builders exist here only for GET, POST, PUT and DELETE, while Nancy's
            // NancyModule also has Head, Options and Patch builders.
            Delete = new RouteBuilder("DELETE", this);
        }

        public string ModulePath { get; }
        /// <summary>
        /// Only the Before pipeline is exposed in this stub, while Nancy's NancyModule also offers
        /// After and OnError pipelines for the module's routes.
        /// </summary>
        public BeforePipeline Before { get; }
        public RouteBuilder Get { get; }
        public RouteBuilder Post { get; }
        public RouteBuilder Put { get; }
        public RouteBuilder Delete { get; }
        public NancyContext Context { get; set; }
        public Request Request => Context?.Request;
        public DefaultResponseFormatter Response => new DefaultResponseFormatter(Context);
        public Negotiator Negotiate => new Negotiator(Context);
    }

    public class RouteBuilder
    {
        private readonly string method;
        private readonly NancyModule module;

        public RouteBuilder(string method, NancyModule module)
        {
            this.method = method;
            this.module = module;
        }

        public Func<dynamic, dynamic> this[string path] { set => Add(null, path, value, null); }
        public Func<dynamic, CancellationToken, Task<dynamic>> this[string path, bool runAsync] { set => Add(null, path, null, value); }
        public Func<dynamic, dynamic> this[string name, string path] { set => Add(name, path, value, null); }
        public Func<dynamic, CancellationToken, Task<dynamic>> this[string name, string path, bool runAsync] { set => Add(name, path, null, value); }
        public Func<dynamic, CancellationToken, Task<dynamic>> this[string name, string path, object runAsAsync] { set => Add(name, path, null, value); }

        private void Add(string name, string path, Func<object, object> sync, Func<object, CancellationToken, Task<object>> async)
        {
            var full = "/" + string.Join("/", (module.ModulePath + "/" + path).Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries));
            module.Routes.Add(new ModuleRoute { Name = string.IsNullOrEmpty(name) ? null : name, Method = method, Path = full, Sync = sync, Async = async });
        }
    }

    internal sealed class ModuleRoute
    {
        public string Name, Method, Path;
        public Func<object, object> Sync;
        public Func<object, CancellationToken, Task<object>> Async;
    }

    public class NancyContext : IDisposable
    {
        public NancyContext()
        {
            Items = new Dictionary<string, object>();
            Parameters = new DynamicDictionary();
        }

        public Request Request { get; set; }
        public Response Response { get; set; }
        public dynamic Parameters { get; set; }
        public IUserIdentity CurrentUser { get; set; }
        public IDictionary<string, object> Items { get; }

        internal DefaultJsonSerializer JsonSerializer { get; set; }
        internal IContainer RequestContainer { get; set; }
        internal string RootPath { get; set; }

        public void Dispose()
        {
            foreach (var item in Items.Values.OfType<IDisposable>()) item.Dispose();
            RequestContainer?.Dispose();
        }
    }

    public class RequestExecutionException : Exception
    {
        public RequestExecutionException(Exception innerException) : base("Oh noes!", innerException) { }
    }

    public class BeforePipeline
    {
        private readonly List<Func<NancyContext, Response>> items = new List<Func<NancyContext, Response>>();

        public void AddItemToStartOfPipeline(Func<NancyContext, Response> item) => items.Insert(0, item);
        public void AddItemToEndOfPipeline(Func<NancyContext, Response> item) => items.Add(item);

        public Response Invoke(NancyContext context)
        {
            foreach (var item in items)
            {
                var response = item(context);
                if (response != null) return response;
            }
            return null;
        }
    }

    public class AfterPipeline
    {
        private readonly List<Action<NancyContext>> items = new List<Action<NancyContext>>();

        public void AddItemToStartOfPipeline(Action<NancyContext> item) => items.Insert(0, item);
        public void AddItemToEndOfPipeline(Action<NancyContext> item) => items.Add(item);

        public void Invoke(NancyContext context)
        {
            foreach (var item in items) item(context);
        }
    }

    public class ErrorPipeline
    {
        private readonly List<Func<NancyContext, Exception, dynamic>> items = new List<Func<NancyContext, Exception, dynamic>>();

        public void AddItemToStartOfPipeline(Func<NancyContext, Exception, dynamic> item) => items.Insert(0, item);
        public void AddItemToEndOfPipeline(Func<NancyContext, Exception, dynamic> item) => items.Add(item);

        public dynamic Invoke(NancyContext context, Exception exception)
        {
            foreach (var item in items)
            {
                object result = item(context, exception);
                if (result != null) return result;
            }
            return null;
        }
    }
}

namespace Nancy.Extensions
{
    public static class ContextExtensions
    {
        public static Exception GetException(this NancyContext context) =>
            context.Items.TryGetValue("ERROR_EXCEPTION", out var e) ? e as Exception : null;
    }
}
