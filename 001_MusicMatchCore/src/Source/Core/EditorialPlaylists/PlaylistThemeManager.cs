/*
 * Declares PlaylistThemeManager, an internal class with no members.
 */
namespace Sony.Norraro.Core.EditorialPlaylists
{
    using Sony.Norraro.Contracts.Entities;
    using Sony.Norraro.DistributedCaching;



    class PlaylistThemeManager
    {
    }
}
