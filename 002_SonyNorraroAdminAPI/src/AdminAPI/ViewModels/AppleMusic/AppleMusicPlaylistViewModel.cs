/*
 * Apple Music playlist data with an owner, exposed through IAppleMusicPlaylistWithOwner.
 */
using System;

namespace Sony.Norraro.AdminAPI.ViewModels.AppleMusic
{
    [Serializable]
    public class AppleMusicPlaylistViewModel :
        global::Sony.Norraro.AppleMusic.Data.AppleMusicPlaylist,
        IAppleMusicPlaylistWithOwner
    {
        public BuzzOwnerViewModel Owner { get; set; }

        /// <summary>
        /// Forwards the interface's CuratorId to the inherited property.
        /// </summary>
        long? IAppleMusicPlaylistWithOwner.CuratorId
        {
            get => CuratorId;
            set => CuratorId = value;
        }
    }
}
