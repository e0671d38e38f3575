/*
 * Runs the scheduled import of new releases by awaiting two import steps in a fixed order, the
 * ISRC-based import and then the UPC-based import, and returns null instead of a task log.
 */
using NLog;
using Sony.Norraro.Utility;
using System;
using System.Threading.Tasks;
using Sony.Norraro.Tasks.Tasks.SonyReleases;

namespace Sony.Norraro.Tasks.Tasks
{
    public class ImportNewSonyReleasesTask : IScheduledTask
    {
        private readonly SonyIsrcReleaseImport _sonyIsrcReleaseImport;
        private readonly SonyUpcReleasesImport _sonyUpcReleasesImport;
        private readonly DalrefenReleaseImport _dalrefenReleaseImport;
        private readonly Logger _logger;

        public ImportNewSonyReleasesTask(SonyIsrcReleaseImport sonyIsrcReleaseImport, SonyUpcReleasesImport sonyUpcReleasesImport, DalrefenReleaseImport dalrefenReleaseImport)
        {
            _sonyIsrcReleaseImport = sonyIsrcReleaseImport;
            _sonyUpcReleasesImport = sonyUpcReleasesImport;
            _dalrefenReleaseImport = dalrefenReleaseImport;
            _logger = LogManager.GetLogger("ImportNewSonyReleasesTask");
        }

        public async Task<ScheduledTaskLog> ExecuteAsync(Guid scheduledTaskLogId)
        {
            _logger.Debug("Started processing");
            // Awaited one at a time, so the UPC import never starts before the ISRC import ends,
            // and an exception here means the UPC import is not run.
            await _sonyIsrcReleaseImport.ExecuteAsync();
            await _sonyUpcReleasesImport.ExecuteAsync();
            return null;
        }
    }
}
