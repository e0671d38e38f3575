/*
 * Pairs an extended track with a boolean flag and an integer index, carried together as one
 * record.
 */
using Sony.Norraro.Contracts.Entities;
using System;

namespace Sony.Norraro.PlaylistGeneration
{
    public class TrackInfo
    {
        public ExtendedTrack ExtendedTrack { get; set; }
        public bool IsSonyTrack { get; set; }
        public int Index { get; set; }
    }
}
