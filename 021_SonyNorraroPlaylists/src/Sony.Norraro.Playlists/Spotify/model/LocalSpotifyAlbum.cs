/*
 * PetaPoco maps this album model to tblSpotifyAlbum; the SQL loader above fills every property
 * except AlbumType, which then keeps its default value.
 */
using PetaPoco;
using Sony.Norraro.SpotifyWebAPI.Model;

namespace Sony.Norraro.Playlists.Spotify.Model
{
  [TableName("tblSpotifyAlbum")]
  public class LocalSpotifyAlbum
  {
    public string AlbumId { get; set; }
    public string Name { get; set; }
    public AlbumType AlbumType { get; set; }
    public int? Popularity { get; set; }
    public string Copyright { get; set; }
    public string Label { get; set; }
    public string Upc { get; set; }
    public string ReleaseDate { get; set; }
    public string ReleaseDatePrecision { get; set; }
    public string SmallImageFilename { get; set; }
  }
}
