/*
 * Maps a row of tblSpotifyWeeklyTopAlbum by property name, holding an album's rank for a country
 * and date; Movement is nullable, so an empty column reads as null.
 */
using System;
using PetaPoco;

namespace Sony.Norraro.Core.SpotifyWeekly
{
    [TableName("tblSpotifyWeeklyTopAlbum")]
    public class SpotifyTopAlbum
    {
        public DateTime Date { get; set; }
        public string Country { get; set; }
        public string AlbumName { get; set; }
        public string AlbumArtist { get; set; }
        public string Licensor { get; set; }
        public int Rank { get; set; }
        public int? Movement { get; set; }
    }
}
