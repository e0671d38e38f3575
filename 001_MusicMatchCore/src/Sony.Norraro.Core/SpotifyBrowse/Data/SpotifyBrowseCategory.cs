/*
 * Serializable record of one browse category row: region, category id and name, as
 * GetSpotifyBrowseCategoriesAsync reads it.
 */
using System;

namespace Sony.Norraro.Core.SpotifyBrowse.Data
{

[Serializable]
public class SpotifyBrowseCategory
    {
        public string Region { get; set; }
        public string CategoryId { get; set; }
        public string CategoryName { get; set; }
    }
}
