namespace FendaVia.Influx.OfflineSimulation
{
    /// <summary>
    /// Notification to commit a task list update.
    /// </summary>
    public class TaskChangedNotification : Notification
    {
        /// <summary>
        /// Instantiate a new <see cref="TaskChangedNotification" /> instance.
        /// </summary>
        public TaskChangedNotification(SimulationTaskInfo task)
        {
            // Stored as given. The extension routes this exact type to the Tasks thread.
            this.Task = task;
        }

        /// <summary>
        /// Gets the <see cref="SimulationTaskInfo" />.
        /// </summary>
        public SimulationTaskInfo Task { get; }
    }
}
