/*
 * Ties a playlist on one music service to a market code.
 */
namespace Sony.Norraro.AdminAPI.ViewModels
{
    public class PlaylistMarketViewModel
    {
        public string PlaylistId { get; set; }
        public int MusicServiceId { get; set; }
        public string MarketCode { get; set; }
    }
}
