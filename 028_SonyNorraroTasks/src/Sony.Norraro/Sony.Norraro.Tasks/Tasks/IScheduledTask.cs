/*
 * Contract for scheduled jobs, each run for a log id, returning a ScheduledTaskLog.
 */
using System;
using System.Threading.Tasks;
using Sony.Norraro.Tasks;

namespace Sony.Norraro.Tasks.Tasks
{
    public interface IScheduledTask
    {
        Task<ScheduledTaskLog> ExecuteAsync(Guid scheduledTaskLogId);

    }
}
