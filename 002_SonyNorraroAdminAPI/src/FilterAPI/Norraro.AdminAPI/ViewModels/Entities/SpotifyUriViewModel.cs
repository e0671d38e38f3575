/*
 * Wraps a single Spotify link string as a view model.
 */
namespace Sony.Norraro.AdminAPI.ViewModels
{
    public class SpotifyUriViewModel
    {
        public string SpotifyLink { get; set; }
    }
}
