/*
 * Maps a row of tblSpotifyUserFollowerLog; the Username property reads and writes the UserId
 * column, while Date and Followers keep their names.
 */
using System;
using PetaPoco;

namespace Sony.Norraro.Core.SpotifyUserFollowers
{
    [PetaPoco.TableName("tblSpotifyUserFollowerLog")]
    [Serializable]
    public class SpotifyUserFollowerStat
    {
        [Column("UserId")]
        public string Username { get; set; }
        [Column("Date")]
        public DateTime Date { get; set; }
        [Column("Followers")]
        public int Followers { get; set; }
    }
}
