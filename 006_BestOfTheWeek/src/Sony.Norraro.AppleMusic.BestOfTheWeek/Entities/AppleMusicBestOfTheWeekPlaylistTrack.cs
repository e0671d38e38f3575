/*
 * PetaPoco row for one track of a playlist on a date; unlike the cache model, it holds the song as
 * a numeric id.
 */
using System;
using PetaPoco;

namespace Sony.Norraro.AppleMusic.BestOfTheWeek.Entities
{
    [TableName("tblAppleMusicBestOfTheWeekPlaylistTrack")]
    public class AppleMusicBestOfTheWeekPlaylistTrack
    {
        public string PlaylistId { get; set; }

        public long SongId { get; set; }

        public string Storefront { get; set; }

        public int PlaylistIndex { get; set; }

        public DateTime Date { get; set; }
    }
}
