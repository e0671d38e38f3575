using System.Text;
using System.Web;

namespace Sony.Norraro.AdminAPI.ViewModels
{
    /// <summary>
    /// View model for data for importing Buzz User's playlists
    /// </summary>
    public class BuzzImportUserViewModel
    {
        /// <summary>
        /// Buzz User record ID
        /// </summary>
        public int ID { get; set; }

        /// <summary>
        /// Buzz User's company name
        /// </summary>
        public string CompanyName { get; set; }

        /// <summary>
        /// Buzz User's company ID - invalid URL characters are encoded into an acceptable format
        /// </summary>
        public string CompanyId { get { return HttpServerUtility.UrlTokenEncode(Encoding.UTF8.GetBytes(CompanyName)); } }

        /// <summary>
        /// Buzz User's application ID
        /// </summary>
        public int ApplicationID { get; set; }

        /// <summary>
        /// Buzz User's Spotify Username
        /// </summary>
        public string SpotifyUserName { get; set; }
    }
}
