/*
 * SimilarArtist is one related artist, and SimilarArtistsList wraps them under Artist. Match is a
 * double, unlike the string-typed fields in the neighbouring models.
 */
using System.Collections.Generic;

namespace Sony.Norraro.PlaylistGeneration.MusicInfoStore.LastFm
{
	public class SimilarArtist
    {
        public string Name { get; set; }
        public string Mbid { get; set; }
        public double Match { get; set; }
        public string Url { get; set; }
        public List<Image> Image { get; set; }
        public string Streamable { get; set; }
    }

    public class SimilarArtistsList
    {
        public List<SimilarArtist> Artist { get; set; }
    }
}
