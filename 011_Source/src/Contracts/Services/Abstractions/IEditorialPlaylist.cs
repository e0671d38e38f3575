/*
 * Contract for an editorial playlist record. It covers identity, display text, the Spotify link
 * and URI, image file names, colour theme, priority, country and active flags, and the matched
 * genres, similar artists and tracks. Callers can read and assign every member through this
 * interface except OriginalImageUrl.
 */
using System.Collections.Generic;
using Sony.Norraro.Contracts.Entities;
using Sony.Norraro.Contracts.Entities.Genre;

namespace Sony.Norraro.Contracts.Abstractions
{
    public interface IEditorialPlaylist
    {
        int ID { get; set; }
        int ApplicationID { get; set; }
        string Name { get; set; }
        SpotifyLink SpotifyLink { get; set; }
        string SpotifyLinkUri { get; set; }
        int Priority { get; set; }
        string ImageFileName { get; set; }
        bool Active { get; set; }
        string CountryCode { get; set; }
        bool ThemeActive { get; set; }
        string Description { get; set; }
        string BackgroundColor { get; set; }
        string HeaderBackgroundColor { get; set; }
        string HeaderImageUrl { get; set; }
        int PriorityLevel { get; set; }
        IEnumerable<GenreMatch> Genres { get; set; }
        IEnumerable<SimilarArtistMatch> Artists { get; set; }
        IEnumerable<Track> Tracks { get; set; }
        /// <summary>
        /// Has only a getter here, so callers can't assign it; implementations supply the value.
        /// </summary>
        string OriginalImageUrl { get; }
        string SpotifyImageFileName { get; set; }
        string AccentColor { get; set; }
        string TextColor { get; set; }
        string SpotifyDescription { get; set; }

        string DisplayName { get; set; }
    }
}
