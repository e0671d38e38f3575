using Sony.Norraro.Contracts.Entities;

namespace Sony.Norraro.PlaylistGeneration
{
    /// <summary>
    /// Representation of a track suggestion, including its closeness to the search query.
    /// </summary>
    [System.Serializable]
    public class ExtendedTrackSuggestion
    {
        /// <summary>
        /// Instance of an extended track, the most complete representation
        /// of a track in the system.
        /// </summary>
        public ExtendedTrack ExtendedTrack { get; set; }

        /// <summary>
        /// The artist of the track.
        /// </summary>
        public Artist Artist { get; set; }

        /// <summary>
        /// Score that represents closeness to query.
        /// </summary>
        public int Score { get; set; }
    }
}
