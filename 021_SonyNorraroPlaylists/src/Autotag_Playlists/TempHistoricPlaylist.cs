using PetaPoco;
using Sony.Norraro.Contracts.Enums;
using Sony.Norraro.Contracts.Playlists;
using Sony.Norraro.Contracts.Providers;
using Sony.Norraro.ErrorLogging.Logger;
using Sony.Norraro.Playlists.Spotify;
using Sony.Norraro.Utility.Helpers;


namespace Sony.Norraro.Playlists.Spotify
{
    public class TempHistoricPlaylist
    {
        public string ISRC { get; set; }
        public string PlaylistId { get; set; }
        public int BuzzCategoryId { get; set; }
        public int Followers { get; set; }
    }
}
