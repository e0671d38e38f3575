using Nancy;

namespace Sony.Norraro.AdminAPI.Modules
{
    /// <summary>
    /// Model containing the answer for whether a service is valid for syncing and why.
    /// </summary>
    public class SyncValidation
    {
        /// <summary>
        /// Whether or not the source service is valid for syncing a playlist.
        /// </summary>
        public bool IsValid { get; set; }
        /// <summary>
        /// The reason the service is invalid if not valid.
        /// </summary>
        public string ErrorMessage { get; set; }
        /// <summary>
        /// Response code that should be passed to the user if the service is invalid.
        /// </summary>
        public HttpStatusCode StatusCode { get; set; }
    }
}
