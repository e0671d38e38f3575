namespace Sony.Norraro.SpotifyWebAPI.Model
{
    public class Copyright
    {
        public string text { get; set; }
        public string type { get; set; }
    }
}
