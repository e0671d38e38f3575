namespace Sony.Norraro.Contracts.Definitions
{
    /// <summary>
    /// Defines the various spotify accounts used for Analytics.
    /// </summary>
    public enum SpotifyAnalyticsAccount
    {
        Sony = 1,
        Orchard = 2,
        SonyMusicEntertainmentJapan = 3,
        SonyMusicEntertainmentJapanInternational = 4,
        SonyMusic = Sony,
        CurrentSony = Sony,
        PrimarySrs = Sony
    }
}
