 /*
  * Holds the fixed cache key for the stored playlist reference list.
  */
 namespace Sony.Norraro.AppleMusic.BestOfTheWeek.Caching
{
    internal class BestOfTheWeekCacheKeys
    {
        internal const string PlaylistReferences = "BotW_PlaylistReferences";
    }
}
