/*
 * Parses an International Standard Recording Code into its four fixed-width parts: a two-character
 * country, a three-character issuer, a two-digit year and a five-character recording id.
 */
namespace Sony.Norraro.Contracts.Entities
{
    public class ISRC
    {
        /// <summary>
        /// Returns null for null input, or when the string without hyphens is not 12 characters
        /// long; the characters themselves are not checked. For example, "US-ABC-16-12345" becomes
        /// "USABC1612345", which gives US, ABC, 16 and 12345.
        /// </summary>
        public static ISRC Parse(string isrc)
        {
            if (isrc == null) return null;

            // remove unnecessary hyphens
            isrc = isrc.Replace("-", string.Empty);

            if (!IsValidIsrc(isrc)) return null;

            return new ISRC(isrc);
        }

        private ISRC(string isrc)
        {
            CountryCode = isrc.Substring(0, 2);
            Issuer = isrc.Substring(2, 3);
            IsrcRegistrationYear = isrc.Substring(5, 2);
            RecordingId = isrc.Substring(7, 5);
        }

        private static bool IsValidIsrc(string isrc)
        {
            if (isrc.Length != 12) return false;

            return true;
        }

        public string CountryCode { get; private set; }

        public string Issuer { get; private set; }

        public string IsrcRegistrationYear { get; private set; }

        public string RecordingId { get; private set; }

        #region booleans

        /// <summary>
        /// True only when the registration year is 16 or 15, compared as two-character strings.
        /// </summary>
        public bool IsFrontline
        {
            get { return IsrcRegistrationYear == "16" || IsrcRegistrationYear == "15"; }
        }

        #endregion
    }
}
