/*
 * Adds a playlist position and optional dates to the base song record; nullable members use null
 * when no value is set.
 */
using System;

namespace Sony.Norraro.AppleMusic.Data
{
    public class AppleMusicPlaylistSong : AppleMusicSong
    {
        public int Position { get; set; }

        public int? PreviousPosition { get; set; }

        public DateTime? LatestPositionChange { get; set; }

        public string ISRC { get; set; }

        public DateTime? Added { get; set; }

        public DateTime? AlbumReleaseDate { get; set; }

    }
}
