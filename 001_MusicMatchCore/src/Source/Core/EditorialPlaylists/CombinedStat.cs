/*
 * Pairs a statistic value with a subscriber sum held as a long.
 */
namespace Sony.Norraro.Core.EditorialPlaylists
{
    using Sony.Norraro.Contracts.ViewModels;

    public class CombinedStat : StatisticValue
    {
        public long Subscribers { get; set; }
    }
}
