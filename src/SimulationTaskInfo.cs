/*
 * Exposes a task's id, name, running flag and simulation by reading the task at each access,
 * alongside its progress.
 */
using System;
using FendaVia.Influx.Execution;

namespace FendaVia.Influx.OfflineSimulation
{
    public class SimulationTaskInfo
    {
        public SimulationTaskInfo(OfflineSimulationTask task, TaskProgress progress)
        {
            Task = task;
            Progress = progress;
        }

        /// <summary>
        /// Ignored by both JSON serializers, so serialized info carries the derived values and
        /// progress only.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        [System.Text.Json.Serialization.JsonIgnore]
        public OfflineSimulationTask Task { get; }

        public Guid TaskId => Task.TaskId;

        public string Name => Task.Name;

        public bool IsRunning => Task.IsRunning;

        public int SimulationId => Task.Simulation.Id;

        public OfflineSimulation Simulation => Task.Simulation;

        public TaskProgress Progress { get; }
    }
}
