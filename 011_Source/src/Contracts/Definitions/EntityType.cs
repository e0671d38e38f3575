namespace Sony.Norraro.Contracts.Definitions
{
    /// <summary>
    /// Describes the different types of entity supported
    /// </summary>
    public enum EntityType
    {
        /// <summary>
        /// Represents an editorial playlist.
        /// </summary>
        Playlists,

        /// <summary>
        /// Represents the genres ( <remarks>Tags</remarks>) list.
        /// </summary>
        Genres,

        /// <summary>
        /// Represents the playlist personas list.
        /// </summary>
        Personas,

        /// <summary>
        /// Represents a language and its localized strings.
        /// </summary>
        Globalizations,

        /// <summary>
        /// Represents the settings key-value pairs.
        /// </summary>
        Settings,

        /// <summary>
        /// Represents data used for generating playlist stats.
        /// </summary>
        PlaylistStats,

        /// <summary>
        /// Represents the playlist categories list.
        /// </summary>
        PlaylistCategories,

        /// <summary>
        /// Represents an application that owns playlists and localized strings.
        /// </summary>
        Applications,

        /// <summary>
        /// Represents an icon for a playlist category.
        /// </summary>
        PlaylistCategoryIcons,

        /// <summary>
        /// Represents an icon image for a carousel.
        /// </summary>
        CarouselImage,

        /// <summary>
        /// Represents a market and its localized strings.
        /// </summary>
        MarketGlobalization,

        /// <summary>
        /// Represents a playlist spotify release.
        /// </summary>
        SpotifyReleases,

        /// <summary>
        /// Represents a playlist deezer release
        /// </summary>
        DeezerReleases,

        /// <summary>
        /// Represents a user. Can be used for analytics.
        /// </summary>
        NorraroUsers,

        TrackTopList,

        /// <summary>
        /// Represents a playlist Track.
        /// </summary>
        PromotedTracks,

        /// <summary>
        /// Represents a search query
        /// </summary>
        Search,

        /// <summary>
        /// Represents Spotify regions data
        /// </summary>
        SpotifyRegions,

        Application = Applications,

        Globalization = Globalizations,

        NewGlobalization = MarketGlobalization,

        BuzzUser,

        Playlist = Playlists,

        EditorialPlaylist = Playlists,

        Genre = Genres,

        Setting = Settings,

        PlaylistStat = PlaylistStats,

        PlaylistCategory = PlaylistCategories,

        PlaylistCategoryIcon = PlaylistCategoryIcons,

        PromotedTrack = PromotedTracks,

        Region = SpotifyRegions,

        SpotifyUserCountry
    }
}
