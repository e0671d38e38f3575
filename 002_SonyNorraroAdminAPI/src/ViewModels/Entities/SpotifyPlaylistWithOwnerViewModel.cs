/*
 * Extends the playlist-with-streams-and-followers view model with the playlist's owner.
 */
using System;

namespace Sony.Norraro.AdminAPI.ViewModels
{
    [Serializable]
    public class SpotifyPlaylistWithOwnerViewModel : SpotifyPlaylistWithStreamsAndFollowersViewModel
    {
        public BuzzOwnerViewModel Owner { get; set; }
    }
}
