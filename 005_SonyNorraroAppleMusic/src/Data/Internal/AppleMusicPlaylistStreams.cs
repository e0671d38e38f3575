using PetaPoco;
using System;

namespace Sony.Norraro.AppleMusic.Data.Internal
{
    [TableName("tblAppleMusicPlaylistStream")]
    public class AppleMusicPlaylistStreams
    {
        public DateTime Date { get; set; }

        public string Storefront { get; set; }

        public string PlaylistId { get; set; }

        // SUM(streams) AS TotalStreams,
        public long TotalStreams { get; set; }

        // SUM(CASE daily_listeners WHEN NULL THEN streams WHEN 0 THEN streams ELSE daily_listeners end) AS UniqueUsers
        public long UniqueUsers { get; set; }
    }
}
