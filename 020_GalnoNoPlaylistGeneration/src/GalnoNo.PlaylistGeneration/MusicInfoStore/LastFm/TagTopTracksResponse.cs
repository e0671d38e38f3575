/*
 * Models a tag's top tracks. TagTopTracksResponse holds a TrackList, and each Track in it has a
 * name, an optional duration, an MBID, a link, a Streamable object, a TrackArtist and images.
 */
using System.Collections.Generic;

namespace Sony.Norraro.PlaylistGeneration.MusicInfoStore.LastFm
{
    public class Streamable
    {
        public string FullTrack { get; set; }
    }

    public class TrackArtist
    {
        public string Name { get; set; }
        public string Mbid { get; set; }
        public string Url { get; set; }
    }

    public class Track
    {
        public string Name { get; set; }
        /// <summary>
        /// Nullable, so a track without a duration stays null rather than becoming 0.
        /// </summary>
        public int? Duration { get; set; }
        public string Mbid { get; set; }
        public string Url { get; set; }
        public Streamable Streamable { get; set; }
        public TrackArtist Artist { get; set; }
        public List<Image> Image { get; set; }
	}

    public class TrackList
    {
        public List<Track> Track { get; set; }
    }

    public class TagTopTracksResponse
    {
        public TrackList Tracks { get; set; }
    }
}
