/*
 * Lowercase, hyphenated names for three chart types: songs, albums and music videos.
 */
namespace Sony.Norraro.AppleMusic
{
    public static class ChartTypes
    {
        public static string Songs = "songs"; 
        public static string Albums = "albums";
        public static string MusicVideos = "music-videos";
    }
}
