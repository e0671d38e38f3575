/*
 * Release categories; Both is 0, so it is the default, and All shares it.
 */
namespace Sony.Norraro.Core.TopLists
{
    public enum TrackReleaseType
    {
        Both,
        Frontline,
        Catalog,
        All = Both,
        NonFrontline = Catalog
    }
}
