/*
 * PetaPoco row type for the account date table, recording for an account, market and date an
 * integer log type, a version number and a timestamp.
 */
using System;
using PetaPoco;

namespace Sony.Norraro.SpotifyAnalytics.Data
{
    [TableName("tblSpotifyAnalyticsAccountDate")]
    [Serializable]
    public class SpotifyAnalyticsAccountDateLogEntry
    {
        public int AccountId { get; set; }
        public string Market { get; set; }
        public DateTime Date { get; set; }
        public int LogType { get; set; }
        public int Version { get; set; }
        public DateTime Timestamp { get; set; }
    }
}
