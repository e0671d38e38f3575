/*
 * Carries one storefront resource: its id, type, href and attributes, with no relationships.
 */
namespace Sony.Norraro.AppleMusic.Models
{
    public class StorefrontData
    {
        public StorefrontAttributes attributes { get; set; }
        public string href { get; set; }
        public string id { get; set; }
        public string type { get; set; }
    }
}
