using System.Collections.Generic;

namespace Sony.Norraro.Contracts.Entities
{
    public class IsSonyInfo
    {
        public string ISRC { get; set; }

        /// <summary>
        /// Gets or sets list of markets (or countries) with two letter codes.
        /// </summary>
        /// <value>
        /// The list of markets.
        /// </value>
        public IEnumerable<string> Markets { get; set; }
    }
}
