/*
 * Chooses between total follower figures and their daily change, stored as 0 and 1.
 */
namespace Sony.Norraro.AdminAPI.ViewModels.Graph
{
    public enum FollowerStatType : int
    {
        Total = 0,
        DailyChange = 1
    }
}
