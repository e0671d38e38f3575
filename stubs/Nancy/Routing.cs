// Stands in for Nancy 1.x: Nancy.Routing (route cache built from the modules, route matching and resolution).
using System;
using System.Collections.Generic;
using System.Linq;
using Nancy.Metadata.Modules;
using StructureMap;

namespace Nancy.Routing
{
    public class RouteDescription
    {
        public RouteDescription(string name, string method, string path)
        {
            Name = name;
            Method = method;
            Path = path;
        }

        public string Name { get; }
        public string Method { get; }
        public string Path { get; }
    }

    public interface IRouteCache
    {
        IEnumerable<TMetadata> RetrieveMetadata<TMetadata>();
    }

    public interface IRouteCacheProvider
    {
        IRouteCache GetCache();
    }

    public interface IRouteResolver
    {
        ResolveResult Resolve(NancyContext context);
    }

    public class ResolveResult
    {
        internal ResolveResult(NancyModule module, RouteDescription route, DynamicDictionary parameters, ModuleRoute handler)
        {
            Module = module;
            Route = route;
            Parameters = parameters;
            Handler = handler;
        }

        public INancyModule Module { get; }
        public RouteDescription Route { get; }
        public DynamicDictionary Parameters { get; }
        public BeforePipeline Before => Module.Before;
        internal ModuleRoute Handler { get; }
    }

    internal sealed class RouteCache : IRouteCache
    {
        internal sealed class Entry
        {
            public Type ModuleType;
            public RouteDescription Description;
            public string[] Segments;
            public readonly Dictionary<Type, object> Metadata = new Dictionary<Type, object>();
        }

        private readonly List<Entry> entries = new List<Entry>();

        public RouteCache(IContainer container, IEnumerable<Type> moduleTypes, IEnumerable<Type> metadataTypes)
        {
            var metadataByName = metadataTypes.Where(t => t.FullName != null).GroupBy(t => t.FullName).ToDictionary(g => g.Key, g => g.First());
            foreach (var type in moduleTypes)
            {
                NancyModule module;
                try { module = (NancyModule)container.GetInstance(type); }
                catch (Exception e) { throw new InvalidOperationException("Nancy: cannot resolve module " + type.FullName + " from the container.", e); }
                var metaType = MetadataNames(type).Select(n => metadataByName.TryGetValue(n, out var m) ? m : null).FirstOrDefault(m => m != null);
                var meta = metaType == null ? null : (IMetadataModule)container.GetInstance(metaType);
                foreach (var r in module.Routes)
                {
                    var entry = new Entry
                    {
                        ModuleType = type,
                        Description = new RouteDescription(r.Name, r.Method, r.Path),
                        Segments = r.Path.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries)
                    };
                    var data = meta != null && r.Name != null ? meta.GetMetadata(entry.Description) : null;
                    if (data != null) entry.Metadata[meta.MetadataType] = data;
                    entries.Add(entry);
                }
            }
        }

        private static IEnumerable<string> MetadataNames(Type module)
        {
            var ns = module.Namespace ?? string.Empty;
            var name = (module.Name.EndsWith("Module") ? module.Name.Substring(0, module.Name.Length - 6) : module.Name) + "MetadataModule";
            yield return (ns.Length > 0 ? ns + "." : string.Empty) + name;
            yield return ns + ".Metadata." + name;
            var dot = ns.LastIndexOf('.');
            if (dot > 0) yield return ns.Substring(0, dot) + ".Metadata." + name;
        }

        public IEnumerable<TMetadata> RetrieveMetadata<TMetadata>() => entries.SelectMany(e => e.Metadata.Values.OfType<TMetadata>()).ToList();

        public Tuple<Entry, DynamicDictionary> Match(string method, string path)
        {
            var segments = (path ?? string.Empty).Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries).Select(Uri.UnescapeDataString).ToArray();
            Tuple<Entry, DynamicDictionary> best = null;
            var bestScore = -1;
            var verb = string.Equals(method, "HEAD", StringComparison.OrdinalIgnoreCase) ? "GET" : method;
            foreach (var entry in entries.Where(e => string.Equals(e.Description.Method, verb, StringComparison.OrdinalIgnoreCase)))
            {
                var captures = new List<KeyValuePair<string, string>>();
                var score = Score(entry.Segments, 0, segments, 0, captures);
                if (score <= bestScore) continue;
                var parameters = new DynamicDictionary();
                foreach (var c in captures) parameters[c.Key] = c.Value;
                best = Tuple.Create(entry, parameters);
                bestScore = score;
            }
            return best;
        }

        private static int Score(string[] template, int t, string[] request, int r, List<KeyValuePair<string, string>> captures)
        {
            if (t == template.Length) return r == request.Length ? 0 : -1;
            var segment = template[t];
            // Only plain {name} and optional {name?} captures are understood here. Nancy's
            // constraint, default-value and greedy forms are not: a segment such as {id:int} just
            // captures one request segment under the whole inner text, here the name id:int.
            var isCapture = segment.StartsWith("{") && segment.EndsWith("}");
            if (!isCapture)
            {
                if (r >= request.Length || !string.Equals(segment, request[r], StringComparison.OrdinalIgnoreCase)) return -1;
                var rest = Score(template, t + 1, request, r + 1, captures);
                return rest < 0 ? -1 : rest + 100;
            }
            var optional = segment.EndsWith("?}");
            var name = segment.Substring(1, segment.Length - (optional ? 3 : 2));
            if (r < request.Length)
            {
                var mark = captures.Count;
                captures.Add(new KeyValuePair<string, string>(name, request[r]));
                var rest = Score(template, t + 1, request, r + 1, captures);
                if (rest >= 0) return rest + (optional ? 5 : 10);
                captures.RemoveRange(mark, captures.Count - mark);
            }
            return optional ? Score(template, t + 1, request, r, captures) : -1;
        }
    }

    internal sealed class RouteCacheProvider : IRouteCacheProvider
    {
        private readonly Lazy<RouteCache> cache;

        public RouteCacheProvider(Func<RouteCache> build) { cache = new Lazy<RouteCache>(build); }

        public IRouteCache GetCache() => cache.Value;

        internal RouteCache Cache => cache.Value;
    }

    internal sealed class RouteResolver : IRouteResolver
    {
        private readonly RouteCacheProvider provider;
        private readonly IContainer container;

        public RouteResolver(RouteCacheProvider provider, IContainer container)
        {
            this.provider = provider;
            this.container = container;
        }

        public ResolveResult Resolve(NancyContext context)
        {
            var match = provider.Cache.Match(context.Request.Method, context.Request.Path);
            // When nothing matches, this stub returns null, whereas Nancy's resolver returns a
            // result whose route answers with 404.
            if (match == null) return null;
            var module = (NancyModule)(context.RequestContainer ?? container).GetInstance(match.Item1.ModuleType);
            module.Context = context;
            var d = match.Item1.Description;
            var handler = module.Routes.FirstOrDefault(r => r.Method == d.Method && r.Path == d.Path);
            return handler == null ? null : new ResolveResult(module, d, match.Item2, handler);
        }
    }
}
