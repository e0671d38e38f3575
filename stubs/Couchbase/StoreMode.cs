// Stands in for Enyim.Caching.Memcached.StoreMode of the Couchbase 1.x client (CouchbaseNetClient 1.x).
namespace Enyim.Caching.Memcached
{
    public enum StoreMode
    {
        Add = 1,
        Replace,
        Set
    }
}
