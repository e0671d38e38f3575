namespace Sony.Norraro.AdminAPI.Modules.SpotifySpecific
{
    using System;

    /// <summary>
    /// Represents a result of a search for a playlist
    /// </summary>
    public class SpotifySearchPlaylistViewModel
    {
        public string Name { get; set; }

        public string Uri { get; set; }

        public string Image { get; set; }

        public int? Subscribers { get; set; }

        public string CountryCode { get; set; }

        public string AccountName { get; set; }
    }
}
