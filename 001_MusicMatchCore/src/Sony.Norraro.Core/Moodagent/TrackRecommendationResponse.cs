/*
 * A page of track recommendations, each a track id with a score, plus NumResults.
 */
using System.Collections.Generic;

namespace Sony.Norraro.Core.Moodagent
{
    public class TrackRecommendationResponse
    {
        public List<TrackItem> Results { get; set; }
        public long NumResults { get; set; }
    }

    public class TrackItem
    {
        public string TrackID { get; set; }
        public double Score { get; set; }
    }
}
