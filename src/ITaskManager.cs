/*
 * Queues, cancels, lists and reorders simulation tasks by Guid and a short step. Start and Stop
 * control processing.
 */
using System;

namespace FendaVia.Influx.OfflineSimulation
{
    public interface ITaskManager
    {
        void AddTask(OfflineSimulationTask task);
        void CancelTask(Guid id);
        SimulationTaskInfo[] GetTasks();
        void MoveTask(Guid id, short step);
        void Start();
        void Stop();
    }
}
