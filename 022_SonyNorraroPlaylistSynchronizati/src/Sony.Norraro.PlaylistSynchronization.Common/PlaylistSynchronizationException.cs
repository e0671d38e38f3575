/*
 * Exception type for synchronization failures that carries only a message.
 */
using System;

namespace Sony.Norraro.PlaylistSynchronization.Data
{
    public class PlaylistSynchronizationException : Exception
    {
        public PlaylistSynchronizationException(string message) : base(message)
        {
        }
    }
}
