using FluentScheduler;

namespace SpermAnalyzerApp.Tasks
{
    public class TaskRegistry : Registry
    {
        public TaskRegistry()
        {
            // Every minute, not at start (that would race the start-up import); the task itself
            // keeps to once a day.
            Schedule<DataBackupTask>().ToRunEvery(1).Minutes();
        }
    }
}
