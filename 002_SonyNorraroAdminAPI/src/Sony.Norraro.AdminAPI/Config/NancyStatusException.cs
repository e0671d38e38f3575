/*
 * Exception that ends a request with a chosen HTTP status; the startup error hook turns its
 * message into the reason phrase.
 */
using Nancy;

using System;

namespace Sony.Norraro.AdminAPI.Config
{
    public class NancyStatusException : Exception
    {
        public HttpStatusCode StatusCode { get; }

        public NancyStatusException(HttpStatusCode statusCode, string message) : base(message)
        {
            StatusCode = statusCode;
        }
    }
}
