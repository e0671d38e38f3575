/*
 * PetaPoco entity for the EditorialPlaylistNew table: an editorial playlist per application with
 * an auto-increment ID, a display name, a theme and a Spotify priority level. It also references
 * the matching Deezer and Spotify playlist objects.
 */
using PetaPoco;
using Sony.Norraro.Contracts.Entities;
using System;

namespace Sony.Norraro.Contracts.Entities
{
    [Serializable]
    [TableName("EditorialPlaylistNew")]
    [PrimaryKey("ID", AutoIncrement = true)]
    public class EditorialPlaylistNew
    {
        public int ID { get; set; }

        public int ApplicationID { get; set; }

        public string DisplayName { get; set; }

        public DeezerPlaylist DeezerPlaylist { get; set; }

        public SpotifyPlaylist SpotifyPlaylist { get; set; }

        public int SpotifyPriorityLevel { get; set; }

        public EditorialPlaylistTheme Theme { get; set; }
    }
}
