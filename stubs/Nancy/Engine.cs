// Stands in for Nancy 1.x and Nancy.Bootstrappers.StructureMap: the request engine, IPipelines, IStatusCodeHandler and the StructureMap bootstrapper.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Nancy.Bootstrapper;
using Nancy.ErrorHandling;
using Nancy.Metadata.Modules;
using Nancy.Responses;
using Nancy.Responses.Negotiation;
using Nancy.Routing;
using Newtonsoft.Json;
using StructureMap;

namespace Nancy
{
    public interface INancyEngine
    {
        Task<NancyContext> HandleRequest(Request request);
    }

    internal sealed class NancyEngine : INancyEngine
    {
        private readonly IContainer container;
        private readonly IPipelines pipelines;
        private readonly IRouteResolver resolver;
        private readonly IList<IStatusCodeHandler> statusCodeHandlers;
        private readonly DefaultJsonSerializer serializer;

        public NancyEngine(IContainer container, IPipelines pipelines, IRouteResolver resolver, IList<IStatusCodeHandler> statusCodeHandlers, DefaultJsonSerializer serializer)
        {
            this.container = container;
            this.pipelines = pipelines;
            this.resolver = resolver;
            this.statusCodeHandlers = statusCodeHandlers;
            this.serializer = serializer;
        }

        public async Task<NancyContext> HandleRequest(Request request)
        {
            var context = new NancyContext
            {
                Request = request,
                JsonSerializer = serializer,
                RequestContainer = container.GetNestedContainer(),
                RootPath = AppDomain.CurrentDomain.BaseDirectory
            };
            try
            {
                context.Response = pipelines.BeforeRequest.Invoke(context) ?? await Dispatch(context);
                pipelines.AfterRequest.Invoke(context);
            }
            catch (Exception e)
            {
                Response handled = null;
                try { handled = ToResponse(context, (object)pipelines.OnError.Invoke(context, e)); }
                catch (Exception inner) { e = inner; }
                context.Items["ERROR_EXCEPTION"] = new RequestExecutionException(e);
                context.Response = handled ?? new Response { StatusCode = HttpStatusCode.InternalServerError };
            }
            try
            {
                var code = context.Response.StatusCode;
                statusCodeHandlers.FirstOrDefault(h => h.HandlesStatusCode(code, context))?.Handle(code, context);
            }
            catch (Exception e)
            {
                context.Items["ERROR_EXCEPTION"] = new RequestExecutionException(e);
                context.Response = new Response { StatusCode = HttpStatusCode.InternalServerError };
            }
            return context;
        }

        private async Task<Response> Dispatch(NancyContext context)
        {
            var resolved = resolver.Resolve(context);
            if (resolved == null) return new Response { StatusCode = HttpStatusCode.NotFound };
            context.Parameters = resolved.Parameters;
            var early = resolved.Before.Invoke(context);
            if (early != null) return early;
            var route = resolved.Handler;
            // Routes always get CancellationToken.None here. Nancy passes them the token that was
            // given to the engine's HandleRequest.
            var result = route.Sync != null ? route.Sync(resolved.Parameters) : await route.Async(resolved.Parameters, CancellationToken.None);
            return ToResponse(context, result) ?? new Response();
        }

        internal static Response ToResponse(NancyContext context, object result)
        {
            switch (result)
            {
                case null: return null;
                case Response r: return r;
                case HttpStatusCode code: return code;
                case int code: return code;
                case string text: return text;
                // Negotiators and plain models are always written as JSON here, whatever the
                // request's Accept header says. Nancy chooses a response processor by content
                // negotiation, which can give XML or a view.
                case Negotiator n: return new JsonResponse(n.Model, context.JsonSerializer ?? new DefaultJsonSerializer());
                default: return new JsonResponse(result, context.JsonSerializer ?? new DefaultJsonSerializer());
            }
        }
    }
}

namespace Nancy.ErrorHandling
{
    public interface IStatusCodeHandler
    {
        bool HandlesStatusCode(HttpStatusCode statusCode, NancyContext context);
        void Handle(HttpStatusCode statusCode, NancyContext context);
    }
}

namespace Nancy.Bootstrapper
{
    public interface IPipelines
    {
        BeforePipeline BeforeRequest { get; }
        AfterPipeline AfterRequest { get; }
        ErrorPipeline OnError { get; }
    }

    public class Pipelines : IPipelines
    {
        public BeforePipeline BeforeRequest { get; } = new BeforePipeline();
        public AfterPipeline AfterRequest { get; } = new AfterPipeline();
        public ErrorPipeline OnError { get; } = new ErrorPipeline();
    }

    public interface INancyBootstrapper : IDisposable
    {
        void Initialise();
        INancyEngine GetEngine();
    }
}

namespace Nancy.Bootstrappers.StructureMap
{
    public abstract class StructureMapNancyBootstrapper : INancyBootstrapper
    {
        private readonly object gate = new object();
        private INancyEngine engine;

        protected IContainer ApplicationContainer { get; private set; }

        protected IPipelines ApplicationPipelines { get; } = new Pipelines();

        protected virtual IContainer GetApplicationContainer() => new Container();

        protected virtual void ConfigureApplicationContainer(IContainer existingContainer) { }

        /// <summary>
        /// Only application-level hooks exist here. Nancy's StructureMap bootstrapper also has
        /// per-request ConfigureRequestContainer and RequestStartup overrides, and this stub has
        /// neither.
        /// </summary>
        protected virtual void ApplicationStartup(IContainer container, IPipelines pipelines) { }

        public void Initialise()
        {
            lock (gate)
            {
                if (engine != null) return;
                var container = ApplicationContainer = GetApplicationContainer();
                var types = Assemblies().SelectMany(LoadableTypes).Where(t => t.IsClass && !t.IsAbstract && !t.ContainsGenericParameters).ToList();
                var provider = new RouteCacheProvider(() => new RouteCache(container,
                    types.Where(t => typeof(NancyModule).IsAssignableFrom(t)),
                    types.Where(t => typeof(IMetadataModule).IsAssignableFrom(t))));
                var resolver = new RouteResolver(provider, container);
                container.Configure(c =>
                {
                    c.For<IRouteCacheProvider>().Use(provider);
                    c.For<IRouteResolver>().Use(resolver);
                });
                ConfigureApplicationContainer(container);
                ApplicationStartup(container, ApplicationPipelines);
                provider.GetCache();
                var json = container.Model.HasDefaultImplementationFor<JsonSerializer>() ? container.GetInstance<JsonSerializer>() : null;
                var handlers = types.Where(t => typeof(IStatusCodeHandler).IsAssignableFrom(t)).Select(t => (IStatusCodeHandler)container.GetInstance(t)).ToList();
                engine = new NancyEngine(container, ApplicationPipelines, resolver, handlers, new DefaultJsonSerializer(json));
            }
        }

        public INancyEngine GetEngine()
        {
            Initialise();
            return engine;
        }

        public void Dispose() => ApplicationContainer?.Dispose();

        private IEnumerable<Assembly> Assemblies()
        {
            var nancy = typeof(NancyModule).Assembly;
            return AppDomain.CurrentDomain.GetAssemblies()
                .Where(a => a != nancy && !a.IsDynamic && (a == GetType().Assembly || a.GetReferencedAssemblies().Any(n => n.Name == nancy.GetName().Name)))
                .Union(new[] { GetType().Assembly });
        }

        private static IEnumerable<Type> LoadableTypes(Assembly assembly)
        {
            try { return assembly.GetTypes(); }
            catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t != null); }
        }
    }
}
