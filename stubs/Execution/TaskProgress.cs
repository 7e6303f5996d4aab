// Stand-in for the Influx task progress (weighted sub tasks, current operation) and the Em2s date interval helpers of the execution.
using System;
using System.Collections.Generic;
using System.Linq;
using FendaVia.Em2s.Simulation;

namespace FendaVia.Influx.Execution
{
    public class TaskProgress
    {
        private readonly object sync = new object();
        private readonly List<(TaskProgress Task, int Weight)> subTasks = new List<(TaskProgress Task, int Weight)>();
        private double percentage;
        private bool ended;

        public TaskProgress()
        {
        }

        private TaskProgress(string name)
        {
            Name = name;
        }

        public string Name { get; }

        public string Operation { get; private set; }

        // Fraction of the work done, from 0 to 1 (sub tasks count by their weight).
        public double Percentage
        {
            get
            {
                lock (sync)
                {
                    if (ended)
                    {
                        return 1;
                    }
                    var own = percentage / 100;
                    var total = subTasks.Sum(s => s.Weight);
                    return total == 0 ? own : Math.Max(own, subTasks.Sum(s => s.Task.Percentage * s.Weight) / total);
                }
            }
        }

        public TaskProgress CreateSubTask(string name, int weight = 1)
        {
            var subTask = new TaskProgress(name);
            lock (sync)
            {
                subTasks.Add((subTask, weight));
            }
            return subTask;
        }

        public void ReportProgress(double percentage, string operation = null)
        {
            lock (sync)
            {
                this.percentage = Math.Clamp(percentage, 0, 100);
                if (operation != null)
                {
                    Operation = operation;
                }
            }
        }

        public void ReportOperation(string operation)
        {
            lock (sync)
            {
                Operation = operation;
            }
        }

        public void ReportEnd()
        {
            lock (sync)
            {
                percentage = 100;
                ended = true;
            }
        }
    }
}

namespace FendaVia.Em2s.Execution
{
    public static class DateTimeIntervalExtensions
    {
        public static DateTime RoundDate(this DateTime time, TimeSpan step)
        {
            return step <= TimeSpan.Zero ? time : new DateTime(time.Ticks - time.Ticks % step.Ticks, time.Kind);
        }

        public static DateTime RoundDateToUpper(this DateTime time, TimeSpan step)
        {
            var rounded = time.RoundDate(step);
            return rounded == time ? time : rounded.Add(step);
        }

        // The ends of the successive steps after start, up to end.
        public static DateTime[] GetIntervals(this DateTime start, DateTime end, TimeSpan step)
        {
            CheckStep(step);
            var times = new List<DateTime>();
            for (var time = start.Add(step); time <= end; time = time.Add(step))
            {
                times.Add(time);
            }
            return times.ToArray();
        }

        // The bounds of the successive periods of at most maxDuration from start to end (start and end included).
        public static DateTime[] GetIntervalsWithLast(this DateTime start, DateTime end, TimeSpan maxDuration)
        {
            CheckStep(maxDuration);
            var times = new List<DateTime> { start };
            for (var time = start.Add(maxDuration); time < end; time = time.Add(maxDuration))
            {
                times.Add(time);
            }
            if (end > start)
            {
                times.Add(end);
            }
            return times.ToArray();
        }

        public static IntervalTime[] GetIntervalsFromDateTimes(this DateTime[] times)
        {
            return times.Zip(times.Skip(1), (start, end) => new IntervalTime(start, end)).ToArray();
        }

        private static void CheckStep(TimeSpan step)
        {
            if (step <= TimeSpan.Zero)
            {
                throw new ArgumentOutOfRangeException(nameof(step), step, "The step of a simulation loop must be positive.");
            }
        }
    }
}
