/*
 * Serializable holder that pairs a tag name with a numeric score.
 */
using System;

namespace Sony.Norraro.Contracts.Entities
{
    [Serializable]
    public class Tag
    {
        public const string Version = "1";

        public string Name { get; set; }
        public double Score { get; set; }
    }
}
