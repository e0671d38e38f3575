/*
 * Eight operating-system labels; Windows is 0 and Windows_Phone is 7.
 */
namespace Sony.Norraro.SpotifyAnalytics.Models
{
	public enum StreamOs
	{
		Windows,
		Android,
		iOS,
		Mac,
		Other,
		Browser,
		Linux,
		Windows_Phone
	}
}
