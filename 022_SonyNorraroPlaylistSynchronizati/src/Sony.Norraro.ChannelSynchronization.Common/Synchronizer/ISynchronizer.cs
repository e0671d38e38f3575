/*
 * Contract for copying a generic playlist into a target service account's playlist, guided by a
 * synchronization record, and returning a result asynchronously.
 */
using Sony.Norraro.Contracts.Entities;
using Sony.Norraro.PlaylistSynchronization.Data;
using System.Threading.Tasks;

namespace Sony.Norraro.PlaylistSynchronization.Synchronizer
{
    public interface ISynchronizer
    {
        Task<PlaylistSynchronizationResult> CopyToPlaylistAsync(GenericPlaylist genericPlaylist, Data.PlaylistSynchronization playlistSynchronization, ServiceAccount serviceAccount);
    }
}
