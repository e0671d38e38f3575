/*
 * One row per page-block link, where Order places the block on the page, written by
 * ContentFactory.SaveBlocksToPage.
 */
using PetaPoco;

namespace Sony.Norraro.ContentManagement.Data
{
    [TableName("tblContentPageBlockConnection")]
    public class PageBlockConnection
    {
        [Column("PageId")]
        public int PageId { get; set; }

        [Column("BlockId")]
        public int BlockId { get; set; }

        [Column("Order")]
        public int Order { get; set; }
    }
}
