// Stands in for Enyim.Caching.Memcached IGetOperationResult of the Couchbase 1.x client (CouchbaseNetClient 1.x).
namespace Enyim.Caching.Memcached
{
    public interface IGetOperationResult
    {
        bool Success { get; }

        bool HasValue { get; }

        object Value { get; }
    }

    internal sealed class GetOperationResult : IGetOperationResult
    {
        public GetOperationResult(object value)
        {
            Success = true;
            HasValue = value != null;
            Value = value;
        }

        public bool Success { get; }

        public bool HasValue { get; }

        public object Value { get; }
    }
}
