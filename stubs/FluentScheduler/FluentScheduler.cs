// Stand-in for FluentScheduler, which no registry here serves: a registry of tasks that
// TaskManager runs on timers, a new instance of the task each run.
using System;
using System.Collections.Generic;
using System.Threading;

namespace FluentScheduler
{
    public interface ITask
    {
        void Execute();
    }

    public class Registry
    {
        internal readonly List<Schedule> Schedules = new List<Schedule>();

        public Schedule Schedule<T>() where T : ITask, new()
        {
            var schedule = new Schedule(() => new T());
            Schedules.Add(schedule);
            return schedule;
        }
    }

    public class Schedule
    {
        internal readonly Func<ITask> CreateTask;
        internal TimeSpan Interval;

        internal Schedule(Func<ITask> createTask)
        {
            CreateTask = createTask;
        }

        public TimeUnit ToRunEvery(int interval) => new TimeUnit(this, interval);
    }

    public class TimeUnit
    {
        readonly Schedule schedule;
        readonly int interval;

        internal TimeUnit(Schedule schedule, int interval)
        {
            this.schedule = schedule;
            this.interval = interval;
        }

        public void Minutes() => schedule.Interval = TimeSpan.FromMinutes(interval);
    }

    public static class TaskManager
    {
        static Registry registry;
        static readonly List<Timer> timers = new List<Timer>();

        public static void Initialize(Registry taskRegistry) => registry = taskRegistry;

        /// <summary>Each task first runs one interval after the start, then every interval.</summary>
        public static void Start()
        {
            foreach (var schedule in registry.Schedules)
                timers.Add(new Timer(_ =>
                {
                    try { schedule.CreateTask().Execute(); }
                    catch (Exception e) { Console.Error.WriteLine(e); }
                }, null, schedule.Interval, schedule.Interval));
        }
    }
}
