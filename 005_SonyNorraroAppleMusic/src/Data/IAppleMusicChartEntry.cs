/*
 * Defines the chart kinds and a contract for ranked chart rows; many enum names are aliases that
 * share one numeric value.
 */
namespace Sony.Norraro.AppleMusic.Data
{
    public enum ChartType
    {
        Songs = 1,
        Albums = 2,
        MusicVideos = 3,
        PlaylistBased = 4,
        Playlists = 5,
        /// <summary>
        /// Aliases equal their targets, so ToString on any of these values may print any name that
        /// shares it.
        /// </summary>
        SongChart = Songs,
        MostPlayed = Songs,
        Top100MostPlayed = Songs,
        Album = Albums,
        AlbumChart = Albums,
        MusicVideoChart = MusicVideos,
        Playlist = PlaylistBased,
        WeeklyTop20 = PlaylistBased,
        PlaylistChart = Playlists
    }

    public interface IAppleMusicChartEntry
    {
        int Position { get; set; }
    }
}
