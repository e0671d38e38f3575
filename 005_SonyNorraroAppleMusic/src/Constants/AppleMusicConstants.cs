/*
 * Holds fixed values for music API calls: the base address and the default and maximum page sizes
 * for track requests.
 */
namespace Sony.Norraro.AppleMusic.Constants
{
    internal class AppleMusicApiConstants
    {
        public const string ApiUrlBase = "https://api.music.apple.com";
        public const int TrackDefaultPaginationLimit = 100;
        public const int TrackMaxPaginationLimit = 300;
    }
}
