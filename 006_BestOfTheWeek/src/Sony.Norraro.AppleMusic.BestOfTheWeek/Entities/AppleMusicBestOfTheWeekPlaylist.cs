/*
 * Maps a playlist reference to a PetaPoco table, adding a computed "id|storefront" string that
 * PetaPoco skips when mapping columns.
 */
using PetaPoco;
using Sony.Norraro.AppleMusic.BestOfTheWeek.Caching.Models;

namespace Sony.Norraro.AppleMusic.BestOfTheWeek.Entities
{
    [TableName("tblAppleMusicBestOfTheWeekPlaylist")]
    public class AppleMusicBestOfTheWeekPlaylist: BestOfTheWeekPlaylistReference
    {
        [Ignore]
        public string FullIdentifier => PlaylistId + '|' + Storefront;
    }
}
