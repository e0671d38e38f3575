using System.Collections.Generic;
using Sony.Norraro.Contracts.Definitions;

namespace Sony.Norraro.Search
{
    /// <summary>
    /// Class that represents playlist search request model
    /// </summary>
    public class PlaylistSearchRequest
    {
        /// <summary>
        /// Gets or sets the service type.
        /// </summary>
        /// <value>
        /// The service type.
        /// </value>
        public List<ServiceType> ServiceType { get; set; }

        /// <summary>
        /// Gets or sets the search query
        /// </summary>
        /// <value>
        /// The search query.
        /// </value>
        public string SearchQuery { get; set; }

        /// <summary>
        /// Gets or sets the owner
        /// </summary>
        /// <value>
        /// The owner.
        /// </value>
        public string Owner { get; set; }

        /// <summary>
        /// Gets or sets the country code
        /// </summary>
        /// <value>
        /// The country code.
        /// </value>
        public string CountryCode { get; set; }

        /// <summary>
        /// Gets or sets the list of buzz category Ids.
        /// </summary>
        /// <value>
        /// The buzz category Ids.
        /// </value>
        public List<int> BuzzCategoryIds { get; set; }

        /// <summary>
        /// Gets or sets the list of market Ids.
        /// </summary>
        /// <value>
        /// The market Ids.
        /// </value>
        public List<int> MarketIds { get; set; }

        /// <summary>
        /// Gets or sets the tag query (list of tags joined by OR)
        /// </summary>
        /// <value>
        /// The tag query.
        /// </value>
        public string TagQuery { get; set; }

        /// <summary>
        /// Gets or sets the artist query.
        /// </summary>
        /// <value>
        /// The artist query.
        /// </value>
        public string ArtistQuery { get; set; }
    }
}
