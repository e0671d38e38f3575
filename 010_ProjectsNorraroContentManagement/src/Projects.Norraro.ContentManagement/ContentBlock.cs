/*
 * Row shape for tblContentBlock, a reusable piece of page content tied to an application; pages
 * reach blocks only through tblContentPageBlockConnection rows.
 */
using PetaPoco;

namespace Sony.Norraro.ContentManagement.Data
{
    [TableName("tblContentBlock")]
    [PrimaryKey("Id", autoIncrement = true)]
    public class ContentBlock
    {
        [Column("Id")]
        public int Id { get; set; }

        [Column("ApplicationId")]
        public int ApplicationId { get; set; }

        [Column("BlockType")]
        public string BlockType { get; set; }

        [Column("Heading")]
        public string Heading { get; set; }

        [Column("Subheading")]
        public string Subheading { get; set; }

        [Column("Description")]
        public string Description { get; set; }

        /// <summary>
        /// Typed dynamic, so its members are resolved at run time and the compiler checks nothing
        /// on it.
        /// </summary>
        [Column("DynamicContent")]
        public dynamic DynamicContent { get; set; }
    }
}
