/*
 * Maps a release date and its URL; PetaPoco reads Timestamp from queries but does not write it.
 */
using System;
using PetaPoco;

namespace Sony.Norraro.Tasks.Tasks.EveryNoise
{
    [Serializable]
    [PetaPoco.TableName("tblSpotifyReleaseDates")]
    public class EveryNoiseReleaseDate
    {
        public DateTime Date { get; set; }
        public string Url { get; set; }

        [ResultColumn]
        public DateTime Timestamp { get; set; }
    }
}
