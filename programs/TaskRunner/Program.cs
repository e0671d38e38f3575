/*
 * Runs one scheduled task by name from the command line and records the run. The task type is
 * found by reflection among the concrete IScheduledTask classes in that interface's assembly. The
 * runner then builds the container, logs the start under a fresh id, executes the task, stores its
 * data logs and logs the finish. Exit codes are 2 for wrong usage or an unknown name, 1 when the
 * resulting log carries an error, and 0 otherwise.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Sony.Norraro.Bootstrap;
using Sony.Norraro.Tasks;
using Sony.Norraro.Tasks.Tasks;

namespace Sony.Norraro.TaskRunner
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: Sony.Norraro.TaskRunner.exe <TaskName>");
                return 2;
            }

            return RunAsync(args[0]).GetAwaiter().GetResult();
        }

        public static async Task<int> RunAsync(string taskName)
        {
            var taskTypes = typeof(IScheduledTask).Assembly.GetTypes()
                .Where(t => t.IsClass && !t.IsAbstract && typeof(IScheduledTask).IsAssignableFrom(t))
                .OrderBy(t => t.Name)
                .ToList();
            // Matched on the class name ignoring case, so any casing of the name finds the task.
            var taskType = taskTypes.FirstOrDefault(t => t.Name.Equals(taskName, StringComparison.OrdinalIgnoreCase));
            if (taskType == null)
            {
                Console.Error.WriteLine($"Unknown task '{taskName}'. Tasks: {string.Join(", ", taskTypes.Select(t => t.Name))}");
                return 2;
            }

            var container = await new Bootstrapper().InitializeAsync();
            var manager = container.GetInstance<ScheduledTaskManager>();
            var scheduledTask = await manager.GetOrAddScheduledTaskAsync(taskType.Name);
            var scheduledTaskLogId = Guid.NewGuid();
            // The same id goes to the start log, to ExecuteAsync and to LogTaskFinishedAsync, so
            // all three refer to one run.
            await manager.LogTaskStartedAsync(scheduledTask, scheduledTaskLogId);

            ScheduledTaskLog log;
            try
            {
                // A null result becomes an empty log, and an exception becomes an error log
                // holding only its message rather than escaping, so the run still goes on to the
                // finish step.
                log = await ((IScheduledTask)container.GetInstance(taskType)).ExecuteAsync(scheduledTaskLogId) ?? new ScheduledTaskLog();
            }
            catch (Exception ex)
            {
                log = new ScheduledTaskLog { Error = true, ErrorMessage = ex.Message };
            }

            foreach (var dataLog in log.DataLogs)
            {
                await manager.AddTaskDataLogAsync(dataLog);
            }

            await manager.LogTaskFinishedAsync(scheduledTaskLogId, log);
            Console.WriteLine($"{taskType.Name} {scheduledTaskLogId}: {(log.Error ? "failed: " + log.ErrorMessage : "finished")}");
            return log.Error ? 1 : 0;
        }
    }
}
