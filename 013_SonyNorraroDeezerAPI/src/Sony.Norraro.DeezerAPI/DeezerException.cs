/*
 * Carries the error object parsed from a Deezer response body, using its message as the exception
 * message.
 */
using System;
using Sony.Norraro.DeezerAPI.Model;

namespace Sony.Norraro.DeezerAPI
{
    public class DeezerException : Exception
    {
        /// <summary>
        /// A null error gives a null message, which falls back to the default Exception text.
        /// </summary>
        public DeezerException(Error error) : base(error?.message)
        {
            Error = error;
        }

        public Error Error { get; set; }
    }
}
