/*
 * Three release categories, album, single and other, valued 0 to 2.
 */
using System;
using System.Web;

namespace Sony.Norraro.Tasks.Tasks.EveryNoise
{
    public enum EveryNoiseReleaseType
    {
        Album = 0,
        Single = 1,
        Other = 2
    }
}
