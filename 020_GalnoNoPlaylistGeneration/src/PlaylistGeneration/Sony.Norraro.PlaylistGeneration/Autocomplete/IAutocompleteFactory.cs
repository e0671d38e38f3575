using System.Collections.Generic;
using System.Threading.Tasks;

namespace Sony.Norraro.PlaylistGeneration.Autocomplete
{
    /// <summary>
    /// A factory for building autocompletion data.
    /// </summary>
    public interface IAutocompleteFactory
    {

        Task<List<ArtistAutocompleteResult>> SearchArtistsAsync(string search, int count);

    }
}
