/*
 * Carries one row of streaming totals for a playlist in a storefront, which PetaPoco maps by name
 * to a summary table. It holds streams, listeners and streams per listener, each for the latest
 * figure and for 7, 14, 28 and 56 day windows.
 */
using PetaPoco;
using System;

namespace Sony.Norraro.AppleMusic.Data.Internal
{
    [Serializable]
    [TableName("tblAppleMusicPlaylistStreamSummary")]
    public class AppleMusicPlaylistStreamsSummary
    {
        public string PlaylistId { get; set; }
        public string Storefront { get; set; }

        public int StreamsLatest { get; set; }
        public int Streams56Days { get; set; }
        public int Streams28Days { get; set; }
        public int Streams14Days { get; set; }
        public int Streams7Days { get; set; }

        public int ListenersLatest { get; set; }
        public int Listeners56Days { get; set; }
        public int Listeners28Days { get; set; }
        public int Listeners14Days { get; set; }
        public int Listeners7Days { get; set; }

        /// <summary>
        /// Ratios are doubles so fractional values survive; this class only stores them and never
        /// derives them from the counts.
        /// </summary>
        public double StreamsPerListenerLatest { get; set; }
        public double StreamsPerListener7Days { get; set; }
        public double StreamsPerListener14Days { get; set; }
        public double StreamsPerListener28Days { get; set; }
        public double StreamsPerListener56Days { get; set; }

        public DateTime LatestDate { get; set; }
    }
}
