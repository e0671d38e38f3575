/*
 * Holds three thread-safe dictionaries keyed by string with byte values, one each for added
 * artists, albums and tracks, shareable across concurrent workers.
 */
using System.Collections.Concurrent;

namespace Sony.Norraro.Tasks.Tasks
{
    public class PlaylistUpdateTempData
    {
        public readonly ConcurrentDictionary<string, byte> AddedArtists = new ConcurrentDictionary<string, byte>();
        public readonly ConcurrentDictionary<string, byte> AddedAlbums = new ConcurrentDictionary<string, byte>();
        public readonly ConcurrentDictionary<string, byte> AddedTracks = new ConcurrentDictionary<string, byte>();
    }
}
