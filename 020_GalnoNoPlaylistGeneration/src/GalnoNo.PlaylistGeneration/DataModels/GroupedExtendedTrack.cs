/*
 * Groups one track under an MBID with its ranked entry, its extended data and a list of Spotify
 * Web API tracks. It has no behaviour of its own.
 */
using System.Collections.Generic;

using Sony.Norraro.Contracts.Entities;

namespace Sony.Norraro.PlaylistGeneration.Data
{
    public class GroupedExtendedTrack
    {
        public string MBID { get; set; }
        public RankedItem<Track> Track { get; set; }
        public ExtendedTrack ExtendedTrack { get; set; }
        public List<SpotifyWebAPI.Model.Track> SpotifyTracks { get; set; }
    }
}
