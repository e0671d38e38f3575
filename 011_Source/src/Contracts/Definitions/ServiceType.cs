namespace Sony.Norraro.Contracts.Definitions
{
    /// <summary>
    /// Defines the supported service types
    /// </summary>
    public enum ServiceType
    {
        Spotify,
        Deezer,
        YouTube,
        SoundCloud,
        Groove,
        Apple,
        Unknown
    }
}
