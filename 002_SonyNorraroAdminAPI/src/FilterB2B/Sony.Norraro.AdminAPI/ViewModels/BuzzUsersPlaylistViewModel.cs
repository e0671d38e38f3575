/*
 * Groups a list of BuzzPlaylistViewModel items under one user ID.
 */
using System.Collections.Generic;

namespace Sony.Norraro.AdminAPI.ViewModels
{
    public class BuzzUsersPlaylistViewModel
    {
        public List<BuzzPlaylistViewModel> Playlists { get; set; }
        public string UserId { get; set; }
    }
}
