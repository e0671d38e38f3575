/*
 * Holds the fixed distributed-cache key under which the playlist id to market map is stored.
 */
namespace Sony.Norraro.NewMusicFriday.Caching
{
    class NewMusicFridayCacheKeys
    {
        internal const string PlaylistReferences = "NMF_PlaylistReferences";
    }
}
