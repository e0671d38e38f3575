/*
 * PetaPoco row for tblAppleMusicAlbum, built from album API attributes in the update helper and
 * bulk-inserted per storefront batch.
 */
using PetaPoco;
using Sony.Norraro.Utility.Extensions;
using System;

namespace Sony.Norraro.AppleMusic.Data
{
    [TableName("tblAppleMusicAlbum")]
    public class AppleMusicAlbum
    {
        public long Id { get; set; }
        public string Storefront { get; set; }
        public string Name { get; set; }
        public DateTime? ReleaseDate { get; set; }
        /// <summary>
        /// Null when the release date string parses neither as a date nor as an integer;
        /// ReleaseDate can be null while this still holds a year.
        /// </summary>
        public int? ReleaseYear { get; set; }
        public string UPC { get; set; }
        public string ArtistName { get; set; }
        public bool IsSingle { get; set; }
        public int TrackCount { get; set; }
        public bool IsMasteredForItunes { get; set; }
        public string RecordLabel { get; set; }
        public string Copyright { get; set; }
        public string ArtworkUrl { get; set; }
    }
}
