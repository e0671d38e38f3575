/*
 * Two PetaPoco-mapped row classes: BuzzArtist for tblBuzzArtist with an auto-incremented Id key,
 * and SpotifyArtistFollowerLogItem for follower counts per artist and date in
 * tblSpotifyArtistFollowerLog. Some properties map to differently named columns, such as
 * SpotifyArtistId to ArtistId.
 */
using System;
using PetaPoco;

namespace Sony.Norraro.Core.Buzz
{
    [Serializable]
    [TableName("tblBuzzArtist")]
    [PrimaryKey("Id", autoIncrement = true)]
    public class BuzzArtist
    {
        [Column("Id")]
        public int Id { get; set; }

        [Column("ArtistName")]
        public string ArtistName { get; set; }

        [Column("ArtistId")]
        public string SpotifyArtistId { get; set; }

        [Column("ProfileName")]
        public string ArtistSpotifyUserName { get; set; }

        [Column("Followers")]
        public int Followers { get; set; }

    }

    [Serializable]
    [TableName("tblSpotifyArtistFollowerLog")]
    public class SpotifyArtistFollowerLogItem
    {
        [Column("ArtistId")]
        public string ArtistId { get; set; }

        [Column("Date")]
        public DateTime Date { get; set; }

        [Column("Followers")]
        public int Followers { get; set; }

        /// <summary>
        /// As a ResultColumn, Timestamp is filled when rows are read but left out of PetaPoco
        /// inserts and updates.
        /// </summary>
        [ResultColumn]
        [Column("Timestamp")]
        public DateTime Timestamp { get; set; }
    }
}
