/*
 * Holds a user's followers list together with the total count from the response.
 */
using System.Collections.Generic;

namespace Sony.Norraro.DeezerAPI.Model
{
    public class UserFollowerResponse
    {
        public List<UserFollowers> data { get; set; }
        public int total { get; set; }
    }
}
