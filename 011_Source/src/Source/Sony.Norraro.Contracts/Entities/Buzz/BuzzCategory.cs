/*
 * PetaPoco entity for the BuzzCategory table; because of ExplicitColumns, only the ID and Name
 * properties are mapped.
 */
using PetaPoco;
using Newtonsoft.Json;

namespace Sony.Norraro.Contracts.Entities.Buzz
{
    [TableName("BuzzCategory")]
    [PrimaryKey("ID", AutoIncrement = true)]
    [ExplicitColumns]
    public class BuzzCategory
    {
        [Column("ID")]
        public int ID { get; set; }

        [Column("Name")]
        public string Name { get; set; }
    }
}
