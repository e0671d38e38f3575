/*
 * Paging details of a list response. Each number is nullable and stays null when the response
 * omits it.
 */
namespace Sony.Norraro.PlaylistGeneration.MusicInfoStore.LastFm
{
    public class Attr
    {
        public string user { get; set; }
        public int? page { get; set; }
        public int? perPage { get; set; }
        public int? totalPages { get; set; }
        public int? total { get; set; }
    }
}
