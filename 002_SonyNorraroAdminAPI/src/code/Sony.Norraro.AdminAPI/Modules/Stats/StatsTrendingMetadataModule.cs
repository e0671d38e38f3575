using Nancy.Metadata.Modules;
using Nancy.Metadata.Swagger.Core;
using Nancy.Metadata.Swagger.Fluent;
using Sony.Norraro.Contracts.Entities;
using StructureMap;

namespace Sony.Norraro.AdminAPI.Modules.Stats
{
    /// <summary>
    /// WithAttribute Playlist Type.
    /// </summary>
    public class PlaylistWithAttribute
    {
        /// <summary>
        /// Gets or sets Editorial Playlist.
        /// </summary>
        public Contracts.Entities.EditorialPlaylist Playlist { get; set; }

        /// <summary>
        /// Gets or sets Model for Attributes of Editorial Playlist.
        /// </summary>
        public EditorialPlaylistAttributes Attributes { get; set; }
    }
}
