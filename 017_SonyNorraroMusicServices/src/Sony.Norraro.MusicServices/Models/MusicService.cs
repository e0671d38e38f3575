/*
 * Plain serializable record that PetaPoco maps to the tblMusicService table, holding an integer id
 * and a name.
 */
using PetaPoco;
using System;

namespace Sony.Norraro.MusicServices.Models
{
    [Serializable]
    [TableName("tblMusicService")]
    public class MusicService
    {
        public int Id { get; set; }
        public string Name { get; set; }
    }
}
