/*
 * Maps tblApiConsumer rows to objects through PetaPoco, keyed by an auto-incremented Id.
 */
using System;
using PetaPoco;

namespace Sony.Norraro.ApiConsumer
{
    [TableName("tblApiConsumer")]
    [PrimaryKey("Id", autoIncrement = true)]
    [Serializable]
    public class ApiConsumer
    {
        /// <summary>
        /// The database generates this key, so it is not chosen by the caller on insert.
        /// </summary>
        public int Id { get; set; }
        public string Name { get; set; }
    }
}
