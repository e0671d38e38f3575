/*
 * Manages editorial-playlist import users through the PetaPoco repository: reads go through the
 * read-only instance, while saves and deletes go through the read-write instance.
 */
using System.Collections.Generic;
using PetaPoco.Business;
using Sony.Norraro.Contracts.Entities;

namespace Sony.Norraro.Core.EditorialPlaylists
{
    public class EditorialPlaylistImportManager
    {
        public List<EditorialPlaylistImportUser> GetEditorialPlaylistImportUsers(Application app = null)
        {
            // Without an application, every import user is returned; otherwise only rows whose
            // intApplicationId equals app.ID.
            return app == null
                ? PetaPocoRepository.ReadOnlyInstance.Fetch<EditorialPlaylistImportUser>()
                : PetaPocoRepository.ReadOnlyInstance.Fetch<EditorialPlaylistImportUser>("WHERE intApplicationId = @0", app.ID);
        }

        public EditorialPlaylistImportUser GetEditorialPlaylistImportUser(int id)
        {
            // Looks the user up by primary key and returns the default value when no row has that
            // id.
            return PetaPocoRepository.ReadOnlyInstance.SingleOrDefault<EditorialPlaylistImportUser>(id);
        }

        public EditorialPlaylistImportUser SaveEditorialPlaylistImportUser(EditorialPlaylistImportUser importUser)
        {
            // Upsert returns the entity it stored, which is handed back to the caller.
            return PetaPocoRepository.Instance.Upsert(importUser);
        }

        public void DeleteEditorialPlaylistImportUser(EditorialPlaylistImportUser importUser)
        {
            PetaPocoRepository.Instance.Delete(importUser);
        }

        public List<EditorialPlaylistDeezerImportUser> GetDeezerImportUsers()
        {
            return PetaPocoRepository.ReadOnlyInstance.Fetch<EditorialPlaylistDeezerImportUser>();
        }
    }
}
