/*
 * Carries one playlist's name, link and image file name, plus nullable subscriber counts: a
 * current count, a previous count and three follower-change figures.
 */
namespace Sony.Norraro.AdminAPI.ViewModels
{
    public class BuzzPlaylistViewModel
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string SpotifyLink { get; set; }
        public long? Subscribers { get; set; }
        public long? PreviousSubscribers { get; set; }
        public string ImageFileName { get; set; }
        public long? FollowersChange7 { get; set; }
        public long? FollowersChange15 { get; set; }
        public long? FollowersChange30 { get; set; }
    }
}
