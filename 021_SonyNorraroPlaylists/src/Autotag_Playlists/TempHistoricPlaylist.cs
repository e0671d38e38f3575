/*
 * Plain data record pairing an ISRC with a playlist id, a buzz category id and a follower count.
 */
using PetaPoco;
using Sony.Norraro.Playlists.Spotify;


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
