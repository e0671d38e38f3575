/*
 * Summary row per playlist read by the factory's GetPlaylistsData: market, name, latest track
 * date, latest Added time and an optional follower count.
 */
using System;

namespace Sony.Norraro.NewMusicFriday.Models
{
    public class SpotifyNewMusicFridayPlaylistData
    {        
        public string Market { get; set; }        
        public string PlaylistId { get; set; }
        public string Name { get; set; }
        public DateTime FridayLastUpdatedDate { get; set; }
        public DateTime? TrackLastAdded { get; set; }
        public int? Followers { get; set; }
    }
}
