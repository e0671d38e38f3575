/*
 * Request bodies for adding, removing and reordering tracks and for updating playlist details,
 * plus the response that returns a snapshot id. The remove, delete and reorder requests send a
 * snapshot_id along with their change, and TrackChangeResponse carries the one that comes back.
 */
using System.Collections.Generic;

namespace Sony.Norraro.SpotifyWebAPI.Model
{
    #region Request

    public class TrackInPosition
    {
        public string uri { get; set; }
        /// <summary>
        /// IEnumerable accepts any sequence of positions, unlike the List used by the other
        /// requests.
        /// </summary>
        public IEnumerable<int> positions { get; set; }
    }

    public class RemoveTrackOccurrencesRequest
    {
        public List<int> positions { get; set; }
        public string snapshot_id { get; set; }
    }

    public class DeleteTrackRequest
    {
        public List<TrackId> tracks { get; set; }
        public string snapshot_id { get; set; }
    }

    public class AddTracksRequest
    {
        public List<string> uris { get; set; }
    }

    public class TrackId
    {
        public string uri { get; set; }
    }

    public class ReorderRequest
    {
        public int range_start { get; set; }

        public int range_length { get; set; }

        public int insert_before { get; set; }

        public string snapshot_id { get; set; }
    }

    public class PlaylistDetailsRequest
    {
        public string name { get; set; }

        /// <summary>
        /// The @ prefix lets the C# keyword public serve as the property name.
        /// </summary>
        public bool @public { get; set; }
    }

    #endregion

    #region Response

    public class TrackChangeResponse
    {
        public string snapshot_id { get; set; }
    }

    #endregion
}
