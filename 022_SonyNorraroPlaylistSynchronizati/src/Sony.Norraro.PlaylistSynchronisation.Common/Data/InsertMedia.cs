/*
 * Row naming a media item and the position at which to insert it in a synchronization. JSON
 * serialization skips both ids, so only MediaId and InsertPosition appear.
 */
using Newtonsoft.Json;
using PetaPoco;

namespace Sony.Norraro.PlaylistSynchronization.Data
{
    [TableName("tblPlaylistSynchronizationInsertMedia")]
    [PrimaryKey("Id", autoIncrement = true)]
    public class InsertMedia
    {
        [JsonIgnore]
        public int Id { get; set; }
        public string MediaId { get; set; }
        public int InsertPosition { get; set; }
        [JsonIgnore]
        public int PlaylistSynchronizationId { get; set; }
    }
}
