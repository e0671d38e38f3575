namespace Sony.Norraro.Core.Releases
{
    public class DeezerReleaseManager
    {
    }
}
