/*
 * Stores, reads and removes DeezerPlaylist records through PetaPocoRepository, keyed by DeezerId,
 * sending changes to the writable instance and lookups to the read-only instance.
 */
using PetaPoco.Business;
using Sony.Norraro.Contracts.Entities;
using System.Collections.Generic;

namespace Sony.Norraro.Playlists.Deezer
{
    public class DeezerPlaylistManager
    {
        public void AddOrUpdateDeezerPlaylist(DeezerPlaylist deezerPlaylist)
        {
            // The lookup decides between insert and update; the whole object is then written in
            // either branch.
            var playlist = GetPlaylist(deezerPlaylist.DeezerId);

            if (playlist == null)
            {
                PetaPocoRepository.Instance.InsertLong(deezerPlaylist);
            }
            else
            {
                PetaPocoRepository.Instance.UpdateLong(deezerPlaylist);
            }
        }

        public void DeletePlaylist(DeezerPlaylist deezerPlaylist)
        {
            // Only the DeezerId of the argument is used to pick the row.
            PetaPocoRepository.Instance.Delete<DeezerPlaylist>(deezerPlaylist.DeezerId);
        }

        public DeezerPlaylist GetPlaylist(long playlistId)
        {
            return PetaPocoRepository.ReadOnlyInstance.SingleOrDefault<DeezerPlaylist>(playlistId);
        }

        public List<DeezerPlaylist> GetPlaylists()
        {
            return PetaPocoRepository.ReadOnlyInstance.Fetch<DeezerPlaylist>();
        }
    }
}
