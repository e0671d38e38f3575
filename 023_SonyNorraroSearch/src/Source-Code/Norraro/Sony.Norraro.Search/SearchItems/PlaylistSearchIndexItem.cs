/*
 * Builds a search-index record for an editorial playlist from its extended form and its
 * categories. The constructor copies the identity and display fields and lower-cases the country
 * code. It cleans the description and keeps at most 100 entries in each of the genre, artist and
 * track name lists. It also merges the category names and descriptions into one list. The
 * parameterless constructor leaves everything at its default.
 */
using Sony.Norraro.Contracts.Definitions;
using Sony.Norraro.Contracts.Entities;
using Sony.Norraro.Contracts.Entities.Genre;
using System.Collections.Generic;
using System.Linq;

namespace Sony.Norraro.Search.SearchItems
{
    public class PlaylistSearchIndexItem
    {
        public PlaylistSearchIndexItem()
        {
        }

        public PlaylistSearchIndexItem(ExtendedEditorialPlaylist extendedEditorialPlaylist, List<PlaylistCategory> playlistCategories)
        {
            // EditorialPlaylist and its Genres, Artists and Tracks collections are dereferenced
            // without checks, so they must be non-null.
            var p = extendedEditorialPlaylist.EditorialPlaylist;

            this.Id = p.ID;
            this.Name = p.Name;
            this.SpotifyUri = p.SpotifyLinkUri;
            this.TypeName = typeof(PlaylistSearchIndexItem).Name;
            this.ApplicationId = p.ApplicationID;
            this.Priority = p.PriorityLevel;
            this.ImageUrl = p.SpotifyImageFileName;
            if (p.CountryCode != null)
            {
                CountryCode = p.CountryCode.ToLower();
            }

            if (p.SpotifyDescription != null)
            {
                //Strip out odd characters that break the cloud search feeds
                Description = CloudSearchUnicodeHelper.RemoveInvalidChars(p.SpotifyDescription);
            }
            // When the playlist has no values, Tags, Artists and Tracks stay null rather than
            // empty. Otherwise each one keeps the first 100 values in source order.
            if (p.Genres.Any())
            {
                Tags = p.Genres.Select(g => g.Genre).Take(100).ToList();
            }
            if (p.Artists.Any())
            {
                Artists = p.Artists.Select(a => a.Artist.Name).Take(100).ToList();
            }
            if (p.Tracks.Any())
            {
                Tracks = p.Tracks.Select(t => t.Name).Take(100).ToList();
            }

            this.IsEditorialPlaylist = true;
            this.ServiceType = ServiceType.Spotify;
            this.Owner = extendedEditorialPlaylist.EditorialPlaylist.OwnerUsername;
            // Followers stays null when no attributes are present.
            if (extendedEditorialPlaylist.Attributes != null)
            {
                Followers = extendedEditorialPlaylist.Attributes.Followers;
            }

            // Categories is an empty list, not null, when no categories are given.
            Categories = new List<string>();
            if (playlistCategories != null && playlistCategories.Any())
            {
                // Union drops duplicates, and blank or null entries are then removed. For example,
                // names {Chill, Party} and descriptions {Chill, null} give {Chill, Party}.
                Categories = playlistCategories.Select(c => c.Name).Union(playlistCategories.Select(c => c.Description)).Where(c => !string.IsNullOrWhiteSpace(c)).ToList();
            }

            BuzzCategoryId = p.BuzzCategoryId;
        }

        public int Id { get; set; }
        public string Name { get; set; }
        public string SpotifyUri { get; set; }
        public string Owner { get; set; }
        public string TypeName { get; set; }
        public int ApplicationId { get; set; }
        public int Priority { get; set; }
        public string ImageUrl { get; set; }
        public string CountryCode { get; set; }
        public string Description { get; set; }
        public List<string> Tags { get; set; }
        public List<string> Artists { get; set; }
        public List<string> Tracks { get; set; }
        public List<string> Categories { get; set; }
        public bool IsEditorialPlaylist { get; set; }
        public ServiceType ServiceType { get; set; }
        public long? Followers { get; set; }
        public int? BuzzCategoryId { get; set; }
    }
}
