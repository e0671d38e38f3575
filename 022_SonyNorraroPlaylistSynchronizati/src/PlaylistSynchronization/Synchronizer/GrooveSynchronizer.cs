/*
 * Fulfils the synchronizer contract with a CopyToPlaylistAsync that completes at once with a new,
 * default PlaylistSynchronizationResult, without reading its arguments or calling any service. The
 * constructor stores an account manager and an error logging manager and creates the shared
 * PlaylistSynchronization logger.
 */
using NLog;
using Sony.Norraro.Contracts.Abstractions;
using Sony.Norraro.Contracts.Entities;
using Sony.Norraro.ErrorLogging;
using System.Threading.Tasks;

namespace Sony.Norraro.PlaylistSynchronization.Synchronizer
{
    public class GrooveSynchronizer: ISynchronizer
    {
        private readonly IServiceAccountManager _serviceAccountManager;
        private readonly ErrorLoggingManager _errorLoggingManager;
        private Logger _logger;

        public GrooveSynchronizer(IServiceAccountManager serviceAccountManager, ErrorLoggingManager errorLoggingManager)
        {
            _serviceAccountManager = serviceAccountManager;
            _errorLoggingManager = errorLoggingManager;
            _logger = LogManager.GetLogger("PlaylistSynchronization");
        }

        public Task<PlaylistSynchronizationResult> CopyToPlaylistAsync(GenericPlaylist genericPlaylist, Data.PlaylistSynchronization playlistSynchronization, ServiceAccount serviceAccount)
        {
            return Task.FromResult(new PlaylistSynchronizationResult());
        }
    }
}
