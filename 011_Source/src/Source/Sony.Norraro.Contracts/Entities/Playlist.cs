/*
 * PetaPoco entity for the DeezerPlaylist table that holds a Deezer playlist's metadata. Its key,
 * DeezerId, is not auto-incremented, so the caller must set it before an insert. With no
 * ExplicitColumns, every public property maps to a column of the same name.
 */
using Sony.Norraro.Contracts.Definitions;
using Sony.Norraro.Contracts.SpotifyIntegration;
using System;

namespace Sony.Norraro.Contracts.Entities
{
    [Serializable]
    [PetaPoco.TableName("DeezerPlaylist")]
    [PetaPoco.PrimaryKey("DeezerId", AutoIncrement = false)]
    public class DeezerPlaylist
    {
        public long DeezerId { get; set; }

        public string Title { get; set; }

        public string Description { get; set; }

        public int Rating { get; set; }

        public string Link { get; set; }

        public string Picture { get; set; }

        public long CreatorId { get; set; }

        public string CreatorName { get; set; }

        public int Duration { get; set; }

        public int TrackCount { get; set; }
    }
}
