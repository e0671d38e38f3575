/*
 * Maps one release row. Every field except the strings is nullable, so a row with missing date,
 * type, rank or track count still maps.
 */
using System;

namespace Sony.Norraro.Tasks.Tasks.EveryNoise
{
    [Serializable]
    [PetaPoco.TableName("tblSpotifyRelease")]
    public class EveryNoiseRelease
    {
        public DateTime? Date { get; set; }
        public string AlbumUri { get; set; }
        public EveryNoiseReleaseType? ReleaseType { get; set; }
        public string Title { get; set; }
        public string ArtistName { get; set; }
        public int? ArtistRank { get; set; }
        public int? TrackCount { get; set; }
    }
}
