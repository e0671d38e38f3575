using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using NLog;
using Sony.Norraro.Contracts.Entities;
using Sony.Norraro.Utility;

namespace Sony.Norraro.PlaylistGeneration.Autocomplete
{
    /// <summary>
    /// A manager for autocompletion-related tasks.
    /// </summary>
    public class AutocompleteManager
    {
        private readonly IAutocompleteFactory _autocompleteFactory;

        private readonly DateTime _lastModifiedDateTime = new DateTime(2016, 2, 16);

        public AutocompleteManager(IAutocompleteFactory autocompleteFactory)
        {
            _autocompleteFactory = autocompleteFactory;
        }

        /// <summary>
        /// Performs an autocomplete search for artists with a specific name.
        /// </summary>
        /// <param name="search">A search term.</param>
        /// <param name="count">The number of artists to return.</param>
        /// <returns></returns>
        public async Task<List<ArtistAutocompleteResult>> SearchAutocompleteArtistsAsync(string search, int count = 50)
        {
            return await _autocompleteFactory.SearchArtistsAsync(search, count);
        }

        /// <summary>
        /// Gets the last modified date for an application
        /// </summary>
        /// <param name="app"></param>
        /// <returns></returns>
        public async Task<DateTime> GetLastModidifedDateAsync(Application app)
        {
            return _lastModifiedDateTime;
        }
    }
}
