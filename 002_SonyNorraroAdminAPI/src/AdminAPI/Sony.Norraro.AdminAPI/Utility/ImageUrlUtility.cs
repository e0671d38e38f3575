/*
 * Turns a stored image name into an absolute URL. Blank input gives null, an already absolute URL
 * is returned unchanged, and anything else is appended to a fixed base.
 */
using System;

namespace Sony.Norraro.AdminAPI.Utility
{
    public static class ImageUrlUtility
    {
        private const string ImageBaseUrl = "https://s3-eu-west-1.amazonaws.com/sony-editorialimages/";

        public static string GetAbsoluteImageUrl(string imageFileName)
        {
            if (string.IsNullOrWhiteSpace(imageFileName))
            {
                return null;
            }

            return Uri.IsWellFormedUriString(imageFileName, UriKind.Absolute) ? imageFileName : ImageBaseUrl + imageFileName;
        }
    }
}
