namespace Sony.Norraro.Contracts.Definitions
{
    /// <summary>
    /// Defines the supported music service types
    /// </summary>
    public enum MusicService
    {
        Spotify = 1,
        Deezer = 2,
        YouTube = 3,
        SoundCloud = 4,
        Groove = 5,
        AppleMusic = 6,
        SpotifyAnalytics = Spotify
    }
}
