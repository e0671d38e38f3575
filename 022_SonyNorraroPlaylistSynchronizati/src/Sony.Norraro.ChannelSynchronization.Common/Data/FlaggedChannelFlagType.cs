/*
 * Whitelist is 0, so an unset flag defaults to Whitelist.
 */
namespace Sony.Norraro.PlaylistSynchronization.Data
{
    public enum ChannelFlagType
    {
        Whitelist,
        Blacklist
    }
}
