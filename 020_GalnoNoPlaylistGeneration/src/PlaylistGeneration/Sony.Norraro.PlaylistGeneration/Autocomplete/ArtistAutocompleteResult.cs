using System;

namespace Sony.Norraro.PlaylistGeneration.Autocomplete
{
    /// <summary>
    /// An artist autocomplete search result.
    /// </summary>
    [Serializable]
    public class ArtistAutocompleteResult
    {
        public string Name { get; set; }

        public double Score { get; set; }

    }
}
