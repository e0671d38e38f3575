/*
 * Contract for Apple Music playlist view models that carry a Buzz owner and an optional curator
 * ID, serialized as "owner" and "curatorId".
 */
using System.ComponentModel;
using Newtonsoft.Json;
using Sony.Norraro.AdminAPI.ViewModels.AppleMusic;

namespace Sony.Norraro.AdminAPI.ViewModels.AppleMusic
{
    public interface IAppleMusicPlaylistWithOwner
    {
        [JsonProperty("owner")]
        [DisplayName("Owner Information")]
        BuzzOwnerViewModel Owner { get; set; }

        [JsonProperty("curatorId")]
        [DisplayName("Curator ID")]
        long? CuratorId { get; set; }
    }
}
