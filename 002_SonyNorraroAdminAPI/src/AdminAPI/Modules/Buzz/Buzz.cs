/*
 * Renames three StaticBuzzCategory values. Each member shares its number, so casts convert between
 * the two types.
 */
using Sony.Norraro.Contracts.Definitions;

namespace Sony.Norraro.AdminAPI.Modules.Buzz
{
    public enum Buzz
    {
        NorraroExclusive = StaticBuzzCategory.Editorial,
        SpotifyBrowse = StaticBuzzCategory.NorraroSpotify,
        New = StaticBuzzCategory.OtherUsers
    }
}
