/*
 * Result that pairs the current track changes with a dictionary of playlist count changes per key.
 */
using System.Collections.Generic;

namespace Sony.Norraro.Playlists.Spotify.Model.History
{
    public class HistoricTrackChanges
    {
        public IEnumerable<HistoricTrackChange> CurrentTrackChanges { get; set; }
        public Dictionary<string, int> TotalPlaylistCountChange { get; set; }
    }
}
