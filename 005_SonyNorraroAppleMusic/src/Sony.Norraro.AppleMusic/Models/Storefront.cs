/*
 * Classes for a storefront list: AllStorefrontsResponse holds StorefrontData items, and
 * StorefrontAttributes gives a name, default language tag and supported language tags.
 */
using System.Collections.Generic;

namespace Sony.Norraro.AppleMusic.Models
{
    public class StorefrontAttributes
    {
        public string defaultLanguageTag { get; set; }

        public string name { get; set; }

        public List<string> supportedLanguageTags { get; set; }
    }


    public class AllStorefrontsResponse
    {
        public List<StorefrontData> data { get; set; }
    }
}
