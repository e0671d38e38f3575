/*
 * Places a track in one country's playlist, with optional add date and position and the playlist's
 * image URL.
 */
using System;

namespace Sony.Norraro.AdminAPI.ViewModels.NewMusicFriday
{
    public class NewMusicFridayTrackPlaylistReference
    {
        public string PlaylistId { get; set; }
        public string CountryCode { get; set; }
        public DateTime? AddedDate { get; set; }
        public int? Position { get; set; }
        public string PlaylistImageUrl { get; set; }
    }
}
