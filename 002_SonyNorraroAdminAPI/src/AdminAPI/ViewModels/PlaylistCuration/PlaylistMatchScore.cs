/*
 * A playlist match score with the criteria behind it; each criterion carries its own type, score
 * and explanation.
 */
namespace Sony.Norraro.AdminAPI.ViewModels.PlaylistCuration
{
    using System.Collections.Generic;

    using Newtonsoft.Json;
    using Newtonsoft.Json.Converters;

    public class PlaylistMatchScore
    {
        public PlaylistMatchScore()
        {
            // Criteria starts empty so criteria can be added straight away.
            Criteria = new List<MatchCriterion>();
        }

        public int Score { get; set; }
        public List<MatchCriterion> Criteria { get; set; }
    }

    public class MatchCriterion
    {
        /// <summary>
        /// MatchType is written as its name, not its number.
        /// </summary>
        [JsonConverter(typeof(StringEnumConverter))]
        public MatchType Type { get; set; }
        public int Score { get; set; }
        public string Explanation { get; set; }
    }
}
