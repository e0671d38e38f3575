/*
 * Holds two integer counts; the statistics classes here embed one per bracket.
 */
namespace Sony.Norraro.Core.SpotifyBrowse.Data
{ 
    public class SonyAmounts
    {
        public int SonyPlaylists { get; set; }
        public int LocalSonyPlaylists { get; set; }
    }
}
