/*
 * PetaPoco row type for a per-playlist, per-market summary: stream and listener counts for the
 * latest day and for 7, 14, 28 and 56 day windows, streams-per-listener ratios for the same spans,
 * and stream-day counts.
 */
using System;
using PetaPoco;

namespace Sony.Norraro.SpotifyAnalytics.Data
{
    [TableName("tblSpotifyPlaylistStreamSummary")]
    [Serializable]
    public class PlaylistStreamsSummary
    {
        public string PlaylistId { get; set; }
        public string Market { get; set; }
        public int StreamsLatest { get; set; }
        public int Streams56days { get; set; }
        public int Streams28days { get; set; }
        public int Streams14days { get; set; }
        public int Streams7days { get; set; }
        public int ListenersLatest { get; set; }
        public int Listeners56days { get; set; }
        public int Listeners28days { get; set; }
        public int Listeners14days { get; set; }
        public int Listeners7days { get; set; }

        /// <summary>
        /// The ratios are stored doubles. Nothing here derives them from the counts above, so
        /// whatever fills the row sets their values, including when a listener count is zero.
        /// </summary>
        public double StreamsPerListenerLatest { get; set; }
        public double StreamsPerListener7days { get; set; }
        public double StreamsPerListener14days { get; set; }
        public double StreamsPerListener28days { get; set; }
        public double StreamsPerListener56days { get; set; }
        public int TotalStreamDays { get; set; }
        public DateTime LatestDate { get; set; }
        public int StreamDays56Days { get; set; }
        public int StreamDays28Days { get; set; }
        public int StreamDays14Days { get; set; }
        public int StreamDays7Days { get; set; }
    }
}
