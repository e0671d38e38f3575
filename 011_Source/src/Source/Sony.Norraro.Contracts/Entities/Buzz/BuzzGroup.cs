/*
 * PetaPoco entity for a named buzz group in the BuzzGroup table, tied to a category through the
 * CategoryID column.
 */
using PetaPoco;

namespace Sony.Norraro.Contracts.Entities.Buzz
{
    [TableName("BuzzGroup")]
    [PrimaryKey("ID", AutoIncrement = true)]
    [ExplicitColumns]
    public class BuzzGroup
    {
        [Column("ID")]
        public int ID { get; set; }


        [Column("Name")]
        public string Name { get; set; }

        [Column("CategoryID")]
        public int BuzzCategoryId { get; set; }
    }
}
