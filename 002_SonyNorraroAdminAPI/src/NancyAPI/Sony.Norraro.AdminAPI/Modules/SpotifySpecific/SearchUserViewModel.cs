namespace Sony.Norraro.AdminAPI.Modules.SpotifySpecific
{
    using Sony.Norraro.AdminSearch.Models;
    using System;

    /// <summary>
    /// Represents a result of a search for a user
    /// </summary>
    public class SearchUserViewModel
    {
        public string Name { get; set; }

        public string Uri { get; set; }

        public int? Subscribers { get; set; }

        public string CountryCode { get; set; }

        public string ImageUrl { get; set; }
    }
}
