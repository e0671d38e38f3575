/*
 * PetaPoco row for tblCarouselImage with no Column attributes, so each property maps to a column
 * of the same name. The three sized image URLs sit beside the single Uri field.
 */
using System;
using PetaPoco;
using Sony.Norraro.Contracts.Definitions;

namespace Sony.Norraro.Contracts.Entities
{
    [Serializable]
    [TableName("tblCarouselImage")]
    [PrimaryKey("Id", autoIncrement = true)]
    public class CarouselImage
    {
        public static string Version = "2.0";

        public int Id { get; set; }

        public int ApplicationId { get; set; }

        public string Title { get; set; }

        public string Uri { get; set; } // Legacy, single image URI

        public int Order { get; set; }

        public ServiceType ServiceType { get; set; }

        public bool Active { get; set; }

        public string OriginalImageUrl { get; set; }

        public string MediumImageUrl { get; set; }

        public string SmallImageUrl { get; set; }

        /// <summary>
        /// Typed as object, so NorraroMapper parses the stored text as JSON; blank or unparsable
        /// text reads as null.
        /// </summary>
        public object DynamicLink { get; set; }
    }
}
