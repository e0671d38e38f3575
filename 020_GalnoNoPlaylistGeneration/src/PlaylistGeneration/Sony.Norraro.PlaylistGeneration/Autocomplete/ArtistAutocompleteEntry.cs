using System.Collections.Generic;

namespace Sony.Norraro.PlaylistGeneration.Autocomplete
{
    /// <summary>
    /// An artist autocomplete entry in the database.
    /// </summary>
    public class ArtistAutocompleteEntry
    {
        public ArtistAutocompleteEntry()
        {
            Aliases = new List<string>();
        }

        /// <summary>
        /// Philip Glass
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// phil gloss
        /// </summary>
        public List<string> Aliases { get; set; }

        public double? Familiarity { get; set; }

        public double? Hotness { get; set; }

    }
}
