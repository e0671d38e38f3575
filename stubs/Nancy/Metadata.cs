// Stands in for Nancy.Metadata.Modules 1.x: MetadataModule<TMetadata> and its Describe builder.
using System;
using System.Collections.Generic;
using Nancy.Routing;

namespace Nancy.Metadata.Modules
{
    public interface IMetadataModule
    {
        Type MetadataType { get; }
        object GetMetadata(RouteDescription description);
    }

    public abstract class MetadataModule<TMetadata> : IMetadataModule where TMetadata : class
    {
        protected MetadataModule() { Describe = new RouteMetadataBuilder<TMetadata>(); }

        protected RouteMetadataBuilder<TMetadata> Describe { get; }

        public Type MetadataType => typeof(TMetadata);

        public object GetMetadata(RouteDescription description) =>
            description.Name != null && Describe.Items.TryGetValue(description.Name, out var describe) ? describe(description) : null;
    }

    public class RouteMetadataBuilder<TMetadata>
    {
        internal readonly Dictionary<string, Func<RouteDescription, TMetadata>> Items = new Dictionary<string, Func<RouteDescription, TMetadata>>();

        public Func<RouteDescription, TMetadata> this[string name] { set => Items[name] = value; }
    }
}
