/*
 * PetaPoco row type that pairs a channel id with a whitelist or blacklist flag, one row per
 * flagged channel.
 */
using PetaPoco;


namespace Sony.Norraro.PlaylistSynchronization.Data
{
    [TableName("tblPlaylistSynchronizationFlaggedChannel")]
    [PrimaryKey("Id", autoIncrement = true)]
    public class FlaggedChannel
    {
        public int Id { get; set; }
        public string ChannelId { get; set; }
        public ChannelFlagType FlagType { get; set; }
    }
}
