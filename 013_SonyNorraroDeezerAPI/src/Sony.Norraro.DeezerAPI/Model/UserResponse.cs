/*
 * Two identically shaped Deezer user models, each with only a long id and a name.
 */
namespace Sony.Norraro.DeezerAPI.Model
{
    public class UserResponse
    {
        public long id { get; set; }
        public string name { get; set; }
    }

    public class UserFollowers
    {
        public long id { get; set; }
        public string name { get; set; }
    }
}
