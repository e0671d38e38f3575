/*
 * PetaPoco entity for tblSeason: a named season per application with a Spotify URI, label,
 * description and theme settings. With no ExplicitColumns, every public property maps to a column
 * of the same name, and Id is auto-incremented. Colour and header image values are plain strings,
 * and nothing here checks their format. ThemeActive is a stored flag only.
 */
using Sony.Norraro.Contracts.Definitions;
using System;
using PetaPoco;

namespace Sony.Norraro.Contracts.Entities
{    
    //These attributes are used by the PetaPoco ORM.
    [Serializable]
    [TableName("tblSeason")]
    [PrimaryKey("Id", AutoIncrement = true)]
    public class Season
    {
        public const string Version = "4";

        #region DB columns

        public int Id { get; set; }

        public string Name { get; set; }

        public int ApplicationId { get; set; }

        public string SpotifyUri { get; set; }

        public string Label { get; set; }

        public string Description { get; set; } 

        public bool ThemeActive { get; set; }

        public string HeaderBackgroundColor { get; set; }
        
        public string BackgroundColor { get; set; }

        public string TextColor { get; set; }

        public string AccentColor { get; set; }

        public string AccentColorPlaylist { get; set; }

        public string AccentColorPlaylists { get; set; }

        public string AccentColorReleases { get; set; }
        
        /// <summary>
        /// Header background images: one general image and one each for the start, playlists,
        /// releases and playlist pages.
        /// </summary>
        public string HeaderBackgroundImage { get; set; }

        public string HeaderStartBackgroundImage { get; set; }

        public string HeaderPlaylistsBackgroundImage { get; set; }

        public string HeaderReleasesBackgroundImage { get; set; }

        public string HeaderPlaylistBackgroundImage { get; set; }

        #endregion

    }
}
