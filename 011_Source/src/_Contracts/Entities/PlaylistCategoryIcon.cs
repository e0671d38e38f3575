/*
 * PetaPoco row for tblPlaylistCategoryIcon holding a named icon as SVG markup text, keyed by an
 * auto-incremented id.
 */
using System;
using PetaPoco;
using Sony.Norraro.Contracts.Definitions;

namespace Sony.Norraro.Contracts.Entities
{
    [Serializable]
    [TableName("tblPlaylistCategoryIcon")]
    [PrimaryKey("id", autoIncrement = true)]
    public class PlaylistCategoryIcon
    {
        public const string Version = "1";

        public int ID { get; set; }

        public string Name { get; set; }

        public string SVGMarkup { get; set; }
    }
}
