/*
 * Maps one row of tblMarketGlobalizationValue for PetaPoco: the text for a key, context and API
 * consumer within one application. ExplicitColumns limits the mapping to properties marked Column.
 */
using PetaPoco;

namespace Sony.Norraro.Globalization.v3
{
    [TableName("tblMarketGlobalizationValue")]
    [ExplicitColumns]
    [PrimaryKey("Id")]
    class MarketGlobalizationDbValue
    {
        [Column("Id")]
        public int Id { get; set; }

        [Column("Key")]
        public string Key { get; set; }
        
        [Column("Context")]
        public string Context { get; set; }

        [Column("apiConsumerId")]
        public int ApiConsumerId { get; set; }

        [Column("ApplicationId")]
        public int ApplicationId { get; set; }

        [Column("Value")]
        public string Value { get; set; }
    }
}
