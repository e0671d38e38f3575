/*
 * One playlist entry: its track, who added it, a nullable added time and an is_local flag.
 */
using System;

namespace Sony.Norraro.SpotifyWebAPI.Model
{
    public class PlaylistTrackItem
    {
        public DateTime? added_at { get; set; }
        public AddedBy added_by { get; set; }
        public Track track { get; set; }
        public bool is_local { get; set; }
    }
}
