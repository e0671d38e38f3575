/*
 * Shapes for a genre list response: ChartGenresResponse holds GenreData items whose id is a long
 * and whose name sits under attributes.
 */
using System.Collections.Generic;

namespace Sony.Norraro.AppleMusic.Models
{
    public class GenreAttributes
    {
        public string name { get; set; }
    }

    public class GenreData
    {
        public GenreAttributes attributes { get; set; }
        public string href { get; set; }
        public long id { get; set; }
        public string type { get; set; }
    }

    public class ChartGenresResponse
    {
        public List<GenreData> data { get; set; }
    }

}
