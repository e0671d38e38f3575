/*
 * Row shape for tblContentPage, a page found by application, service and key, which also carries
 * its loaded blocks for JSON output.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using PetaPoco;
using Sony.Norraro.Contracts.Definitions;

namespace Sony.Norraro.ContentManagement.Data
{
    [TableName("tblContentPage")]
    [PrimaryKey("Id", autoIncrement = true)]
    [ExplicitColumns]
    public class ContentPage
    {
        [Column("Id")]
        public int Id { get; set; }

        [Column("PageType")]
        public string PageType { get; set; }

        [Column("PageKey")]
        public string PageKey { get; set; }

        [Column("PageName")]
        public string PageName { get; set; }

        [Column("ApplicationId")]
        public int ApplicationId { get; set; }

        /// <summary>
        /// StringEnumConverter writes the enum's name in JSON instead of its number.
        /// </summary>
        [Column("Service")]
        [JsonConverter(typeof(StringEnumConverter))]
        public ServiceType Service { get; set; }

        /// <summary>
        /// ExplicitColumns maps only properties with a Column attribute, so PetaPoco ignores this
        /// one; ContentFactory fills it.
        /// </summary>
        public List<ContentBlock> ContentBlocks { get; set; }
    }
}
