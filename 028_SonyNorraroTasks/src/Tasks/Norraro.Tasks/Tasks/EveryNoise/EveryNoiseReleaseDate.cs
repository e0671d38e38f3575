using System;
using PetaPoco;
using Sony.Norraro.DbModel;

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
