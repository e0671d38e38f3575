/*
 * PetaPoco entity for tblSpotifyPlaylist that caches a Spotify playlist's metadata: URI, name,
 * description, image, owner, country, duration, and track and follower counts. It also holds an
 * optional buzz category, public and removed flags, and optional update and latest-track-added
 * dates. PlaylistId is the caller-assigned key, and every public property maps to a column of the
 * same name.
 */
using PetaPoco;
using System;

namespace Sony.Norraro.Contracts.Entities
{
    [Serializable]
    [TableName("tblSpotifyPlaylist")]
    [PrimaryKey("PlaylistId", AutoIncrement = false)]
    public class SpotifyPlaylist
    {
        public string PlaylistId { get; set; }

        public string PlaylistUri { get; set; }

        public string Name { get; set; }

        public string Description { get; set; }

        public string Image { get; set; }

        public string User { get; set; }

        public string CountryCode { get; set; }

        public long Duration { get; set; }

        public int TrackCount { get; set; }
        
        public int Followers { get; set; }

        public int? BuzzCategoryId { get; set; }

        public bool Public { get; set; }

        public bool Removed { get; set; }

        public DateTime? UpdateDate { get; set; }

        public DateTime? TrackLatestAdded { get; set; }
    }
}
