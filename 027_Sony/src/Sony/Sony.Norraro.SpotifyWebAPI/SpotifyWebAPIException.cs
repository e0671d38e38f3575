/*
 * Defines the exception raised for Web API failures, with the standard constructors and a factory
 * that builds a message from an HTTP response. The factory rejects a null response, then formats
 * the status code, reason phrase, request method and request URI into one message.
 */
namespace Sony.Norraro.SpotifyWebAPI
{
    using System;
    using System.Net.Http;
    using System.Runtime.Serialization;

    /// <summary>
    /// Marked serializable, together with the protected serialization constructor, so instances can
    /// be serialized like other exceptions.
    /// </summary>
    [Serializable]
    public class SpotifyWebAPIException : Exception
    {
        public SpotifyWebAPIException()
        {
        }

        public SpotifyWebAPIException(string message)
            : base(message)
        {
        }

        public SpotifyWebAPIException(string message, Exception inner)
            : base(message, inner)
        {
        }

        protected SpotifyWebAPIException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }

        public static SpotifyWebAPIException FromHttpResponseMessage(HttpResponseMessage httpResponse)
        {
            if (httpResponse == null)
            {
                throw new ArgumentNullException(nameof(httpResponse));
            }

            // The null-conditional access leaves the method and URI blank when RequestMessage is
            // null, giving text such as "Method: . RequestUri: ".
            return new SpotifyWebAPIException(
                $"StatusCode: {httpResponse.StatusCode}. " +
                $"Reason: {httpResponse.ReasonPhrase}. " +
                $"Method: {httpResponse.RequestMessage?.Method}. " +
                $"RequestUri: {httpResponse.RequestMessage?.RequestUri}");
        }
    }
}
