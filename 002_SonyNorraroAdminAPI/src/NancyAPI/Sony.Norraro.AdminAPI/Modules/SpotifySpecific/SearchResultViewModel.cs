using Sony.Norraro.AdminSearch.Models;
using System.Collections.Generic;

namespace Sony.Norraro.AdminAPI.Modules.SpotifySpecific
{
    /// <summary>
    /// Represents the response message body for all spotify user and playlist search actions in the API
    /// </summary>
    public class SearchResultViewModel
    {
        public List<SpotifySearchPlaylistViewModel> Playlists { get; set; }

        public List<SearchUserViewModel> Users { get; set; }
    }
}
