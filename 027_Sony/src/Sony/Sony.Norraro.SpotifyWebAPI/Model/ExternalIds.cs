/*
 * Holds external identifier codes, ISRC and UPC, as plain strings.
 */
namespace Sony.Norraro.SpotifyWebAPI.Model
{
    public class ExternalIds
    {
        public string isrc { get; set; }
        public string upc { get; set; }
    }
}
