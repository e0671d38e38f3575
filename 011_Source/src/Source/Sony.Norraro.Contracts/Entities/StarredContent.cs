/*
 * PetaPoco entity for tblStarredContent that records a user ID and a starred URI under an
 * auto-increment Id.
 */
using System;
using PetaPoco;

namespace Sony.Norraro.Contracts.Entities
{
    [Serializable]
    [TableName("tblStarredContent")]
    [PrimaryKey("Id", AutoIncrement = true)]
    public class StarredContent
    {
        public int Id { get; set; }
        public string UserId { get; set; }
        public string Uri { get; set; }
    }
}
