/*
 * PetaPoco mapping for tblMarketGlobalizationKey, whose rows are located by Key, Context and
 * ApiConsumerId. Id is the auto-increment primary key used for deletes and is left out of JSON
 * output.
 */
using PetaPoco;
using Newtonsoft.Json;

namespace Sony.Norraro.Globalization.v3
{
    [TableName("tblMarketGlobalizationKey")]
    [ExplicitColumns]
    [PrimaryKey("Id", autoIncrement = true)]
    public class MarketGlobalizationKey
    {
        [Column("Id"), JsonIgnore]
        public string Id { get; set; }

        [Column("Key")]
        public string Key { get; set; }

        [Column("Context")]
        public string Context { get; set; }

        [Column("ApiConsumerId")]
        public int ApiConsumerId { get; set; }

        [Column("Description")]
        public string Description { get; set; }

        [Column("DefaultValue")]
        public string DefaultValue { get; set; }
    }
}
