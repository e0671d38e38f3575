/*
 * Holds the registration details of a Deezer application, which DeezerApi receives and stores when
 * it is constructed.
 */
using System;

namespace Sony.Norraro.DeezerAPI
{
    public class DeezerApplicationCredentials
    {
        public int ApplicationId { get; set; }
        public string ApplicationName { get; set; }
        public string SecretKey { get; set; }
        public string ApplicationDomain { get; set; }
        public string ContactEmail { get; set; }
        public string SiteUrl { get; set; }
    }
}
