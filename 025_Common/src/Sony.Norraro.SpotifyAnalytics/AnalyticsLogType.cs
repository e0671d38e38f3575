/*
 * Names two stages of an analytics run: Started (0) and Finished (1).
 */
namespace Sony.Norraro.SpotifyAnalytics
{
	public enum AnalyticsLogType
	{
		Started,
		Finished
	}
}
