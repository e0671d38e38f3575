namespace Sony.Norraro.Search
{
    using System.Text.RegularExpressions;
    using Regex = System.Text.RegularExpressions.Regex;

    /// <summary>
    /// <para>
    /// Currently (Fall 2018), CloudSearch Upload Data API preforms no character validation on the input.
    /// When invalid unicode is passed to the API,
    /// the error returned gives no precise indication as to which string is malformed making debugging difficult.
    /// </para>
    /// <para>
    /// See:
    /// https://docs.aws.amazon.com/cloudsearch/latest/developerguide/preparing-data.html#formatting-data-datatypes
    /// " Control characters other than U+0009, U+000A, and U+000D are silently omitted.
    /// U+0009 is tab, U+000A is newline, and U+000D is carriage return. All other control characters are removed. "
    /// </para>
    /// </summary>
    public static class CloudSearchUnicodeHelper
    {
        private static readonly Regex Regex = new Regex(@"[^\x09\x0A\x0D\x20-\uD7FF\uE000-\uFFFD]");

        /// <summary>
        /// Remove invalid unicode characters. Since AWS throws errors if any unicode characters
        /// are not in the given list, this method cleans up the stream before serialized.
        /// </summary>
        /// <param name="serializedObject">corpus string to be cleaned</param>
        /// <returns>cleaned string</returns>
        public static string RemoveInvalidChars(string serializedObject)
        {
            return Regex.Replace(serializedObject, string.Empty);
        }
    }
}
