/*
 * Lists the regions attached to a release identified by its ISRC code.
 */
using System.Collections.Generic;

namespace Sony.Norraro.Contracts.Entities
{
    public class SonyRelease
    {
        public string Isrc { get; set; }

        public List<string> Regions { get; set; }
    }
}
