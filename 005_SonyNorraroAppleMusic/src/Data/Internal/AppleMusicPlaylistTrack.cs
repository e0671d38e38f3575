/*
 * Holds one track's position in a playlist for one storefront on one date, with nullable fields
 * for the earlier position, last change and added time.
 */
using System;

namespace Sony.Norraro.AppleMusic.Data.Internal
{
    public class AppleMusicPlaylistTrack
    {
        public DateTime Date { get; set; }

        public string PlaylistId { get; set; }

        public int Position { get; set; }

        public long SongId { get; set; }

        public string StoreFront { get; set; }

        public int? PreviousPosition { get; set; }

        public DateTime? LatestPositionChange { get; set; }

        public DateTime? Added { get; set; }
    }
}
