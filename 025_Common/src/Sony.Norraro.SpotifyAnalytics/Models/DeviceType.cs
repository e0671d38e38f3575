/*
 * Three device groups: Desktop (0), Mobile (1) and Tablet (2).
 */
namespace Sony.Norraro.SpotifyAnalytics.Models
{
	public enum DeviceType
	{
		Desktop,
		Mobile,
		Tablet
	}
}
