/*
 * New Music Friday playlist summary: followers are optional, the Friday update is a string and the
 * last track addition a nullable DateTime.
 */
using System;
using Sony.Norraro.Contracts.Definitions;
using Sony.Norraro.NewMusicFriday.Caching.Models;

namespace Sony.Norraro.AdminAPI.ViewModels.NewMusicFriday
{
    public class NewMusicFridayPlaylistViewModel
    {
        public string PlaylistId { get; set; }
        public string Name { get; set; }
        public string CountryCode { get; set; }
        public int? Followers { get; set; }
        public string FridayLastUpdatedDate { get; set; }
        public DateTime? TrackLastAdded { get; set; }
    }
}
