namespace Sony.Norraro.AdminAPI.Modules.SpotifySpecific
{
    /// <summary>
    /// Represents the data required to log a user or playlist search result to the search history
    /// </summary>
    public class SearchHistoryItemCreateModel
    {
        public string Uri { get; set; }

        public string SearchTerm { get; set; }
    }
}
