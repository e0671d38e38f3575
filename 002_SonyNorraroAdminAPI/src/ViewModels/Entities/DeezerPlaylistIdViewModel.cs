/*
 * Holds a Deezer playlist ID that may be null.
 */
namespace Sony.Norraro.AdminAPI.ViewModels
{
    public class DeezerPlaylistIdViewModel
    {
        public int? DeezerPlaylistId { get; set; }
    }
}
