/*
 * PetaPoco row for tblPlaylistCategory with no Column attributes, so properties map to same-named
 * columns and the key column is named id. Each category belongs to one application and carries an
 * order and a nullable PlaylistCategoryIconId.
 */
using System;
using PetaPoco;
using Sony.Norraro.Contracts.Definitions;

namespace Sony.Norraro.Contracts.Entities
{
    [Serializable]
    [TableName("tblPlaylistCategory")]
    [PrimaryKey("id", autoIncrement = true)]
    public class PlaylistCategory
    {
        public const string Version = "6";

        public int ID { get; set; }

        public string Name { get; set; }
        
        public string Description { get; set; }
        
        public string Icon { get; set; }
        
        public int ApplicationId { get; set; }

        public bool Active { get; set; }

        public int Order { get; set; }

        public string PredefinedIconName { get; set; }
        
        public int? PlaylistCategoryIconId { get; set; }
    }
}
