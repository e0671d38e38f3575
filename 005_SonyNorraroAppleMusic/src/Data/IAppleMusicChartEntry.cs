namespace Sony.Norraro.AppleMusic.Data
{
    public enum ChartType
    {
        Songs = 1,
        Albums = 2,
        MusicVideos = 3,
        PlaylistBased = 4,
        Playlists = 5
    }

    public interface IAppleMusicChartEntry
    {
        int Position { get; set; }
    }
}
