/*
 * Names the kinds of report file, with aliases mapping several names onto the numbered kinds.
 */
namespace Sony.Norraro.AppleMusic.Streams
{
    public enum AppleS3FileType
    {
        StreamsTracks = 0,
        StreamsSummary = 1,
        StreamsContainers = 2,
        StreamsContainerTracks = 3,
        Demographics = 4,
        /// <summary>
        /// Unknown has no explicit number, so it takes the value after Demographics, which is 5.
        /// </summary>
        Unknown,
        Tracks = StreamsTracks,
        Track = StreamsTracks,
        Summary = StreamsSummary,
        Playlists = StreamsContainers,
        ContainerStream = StreamsContainers,
        ContainerStreams = StreamsContainers,
        PlaylistsSummary = StreamsContainerTracks,
        TrackContainer = StreamsContainerTracks
    }
}
