/*
 * User record holding id, region, country, gender and product as strings.
 */
using System;

namespace Sony.Norraro.SpotifyAnalytics.Models
{
    public class UsersApiObject
    {
        public String user_id { get; set; }
        public String region { get; set; }
        public String country { get; set; }
        public String gender { get; set; }
        public String product { get; set; }
    }
}
