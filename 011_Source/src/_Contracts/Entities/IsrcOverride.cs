/*
 * Links an ISRC string and a country code with one boolean flag.
 */
namespace Sony.Norraro.Contracts.Entities
{
    public class IsrcOverride
    {
        public string Isrc { get; set; }

        public string CountryCode { get; set; }

        public bool IsSony { get; set; }
    }
}
