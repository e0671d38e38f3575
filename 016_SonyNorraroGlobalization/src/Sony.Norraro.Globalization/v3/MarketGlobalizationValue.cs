/*
 * Public view of one stored translation, built only inside this assembly; a null source row leaves
 * ApplicationId 0 and Value null.
 */
namespace Sony.Norraro.Globalization.v3
{
    public class MarketGlobalizationValue
    {
        internal MarketGlobalizationValue(MarketGlobalizationDbValue dbValue)
        {
            if (dbValue == null)
            {
                return;
            }

            ApplicationId = dbValue.ApplicationId;
            Value = dbValue.Value;
        }

        public int ApplicationId { get; set; }

        public string Value { get; set; }
    }
}
