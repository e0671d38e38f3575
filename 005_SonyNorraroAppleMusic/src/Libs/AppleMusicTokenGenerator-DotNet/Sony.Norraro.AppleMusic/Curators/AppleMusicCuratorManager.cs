/*
 * Stores curators in tblAppleMusicCurator with a MySQL upsert over a freshly opened connection and
 * reads them back through the shared PetaPoco read-only repository. Writes and reads use separate
 * access paths, so a write only shows up in GetCurators once the read-only source sees it.
 */
using MySql.Data.MySqlClient;
using PetaPoco.Business;
using Sony.Norraro.Database;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Sony.Norraro.AppleMusic.Curators
{
    public class AppleMusicCuratorManager
    {
        /// <summary>
        /// On a duplicate Id the row keeps its Id and takes the new Name, CuratorType and
        /// CuratorLink, so saving one curator twice leaves a single row.
        /// </summary>
        private const string InsertUpdateCurator = "INSERT INTO tblAppleMusicCurator (" +
            "Id, Name, CuratorType, CuratorLink) " +
            "VALUES (@id, @name, @type, @link) " +
            "ON DUPLICATE KEY UPDATE " +
            "Name = VALUES(Name), CuratorType = VALUES(CuratorType), CuratorLink = VALUES(CuratorLink)";

        public async Task AddOrUpdateCuratorAsync(AppleMusicCurator curator)
        {
            // The using block disposes the connection once the single command finishes or throws.
            using (var conn = await DatabaseHandler.GetOpenConnectionAsync())
            {
                var insertCmd = new MySqlCommand(InsertUpdateCurator, conn);
                insertCmd.Parameters.AddWithValue("@id", curator.Id);
                insertCmd.Parameters.AddWithValue("@name", curator.Name);
                insertCmd.Parameters.AddWithValue("@type", curator.CuratorType);
                insertCmd.Parameters.AddWithValue("@link", curator.CuratorLink);
                await insertCmd.ExecuteNonQueryAsync();
            }
        }
        public List<AppleMusicCurator> GetCurators()
        {
            // Fetch with no SQL loads every row of the mapped table.
            return PetaPocoRepository.ReadOnlyInstance.Fetch<AppleMusicCurator>();
        }
    }
}
