/*
 * PetaPoco entity for the BuzzUser table: a music-service user with a display name, optional
 * category, service type, country, subscriber counts, image and an error flag. ExplicitColumns
 * limits persistence to the Column-attributed properties. BuzzGroups has no Column attribute, so
 * PetaPoco never reads or writes it and it must be filled separately. ImportPlaylists is a
 * per-user switch stored in the same row.
 */
using PetaPoco;
using Sony.Norraro.Contracts.Definitions;
using System.Collections.Generic;

namespace Sony.Norraro.Contracts.Entities.Buzz
{
    [TableName("BuzzUser")]
    [PrimaryKey("ID", AutoIncrement = true)]
    [ExplicitColumns]
    public class BuzzUser
    {
        [Column("ID")]
        public int ID { get; set; }

        //This is the URI for the user on the corresponding music service (i.e. spotify:<username>)
        [Column("Username")]
        public string Username { get; set; }

        [Column("DisplayName")]
        public string DisplayName { get; set; }

        [Column("CategoryID")]
        public int? BuzzCategoryId { get; set; }

        [Column("ServiceType")]
        public ServiceType ServiceType { get; set; }

        [Column("MusicServiceId")]
        public int MusicServiceId { get; set; }

        [Column("CountryCode")]
        public string CountryCode { get; set; }

        [Column("ImportPlaylists")]
        public bool ImportPlaylists { get; set; }

        [Column("Subscribers")]
        public int? Subscribers { get; set; }

        [Column("PlaylistSubscribers")]
        public long? PlaylistSubscribers { get; set; }

        [Column("Image")]
        public string Image { get; set; }

        [Column("Error")]
        public bool Error { get; set; }

        /// <summary>
        /// ResultColumn: filled from query results but left out of inserts and updates.
        /// </summary>
        [ResultColumn]
        public List<string> Tags { get; set; }

        public List<BuzzGroup> BuzzGroups { get; set; }
    }
}
