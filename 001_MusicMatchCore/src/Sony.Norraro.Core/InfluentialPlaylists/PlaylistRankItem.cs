/*
 * One ranked playlist in a monthly chart; owner and follower count are null when unknown.
 */
namespace Sony.Norraro.Core.InfluentialPlaylists
{
    public class PlaylistRankItem
    {
        public int Position { get; set; }
        public string PlaylistUri { get; set; }
        public string PlaylistName { get; set; }
        public string Owner { get; set; }
        public int? Followers { get; set; }
    }
}
