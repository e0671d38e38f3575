namespace Sony.Norraro.Spotify.Artists
{
    public class SpotifyArtistMonthlyListenerManager
    {
    }
}
