namespace Sony.Norraro.Core.Releases
{
    public class ReleasesManager
    {
    }
}
