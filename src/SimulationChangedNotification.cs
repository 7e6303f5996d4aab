namespace FendaVia.Influx.OfflineSimulation
{
    /// <summary>
    /// Notification of a changed simulation.
    /// </summary>
    public class SimulationChangedNotification : Notification
    {
        /// <summary>
        /// Instantiates a new <see cref="SimulationChangedNotification" /> instance.
        /// </summary>
        /// <param name="offlineSimulation"> The imported offline simulation <see cref="OfflineSimulation"/> </param>
        public SimulationChangedNotification(OfflineSimulation offlineSimulation)
        {
            // All three constructors turn their source into an OfflineSimulationInfo, so clients
            // on the Simulations thread get one shape whatever the origin.
            this.Simulation = new OfflineSimulationInfo(offlineSimulation);
        }

        /// <summary>
        /// Instantiates a new <see cref="SimulationChangedNotification" /> instance.
        /// </summary>
        public SimulationChangedNotification(VisualizationSimulation visualizationSimulation)
        {
            this.Simulation = new OfflineSimulationInfo(visualizationSimulation);
        }

        /// <summary>
        /// Instantiates a new <see cref="SimulationChangedNotification" /> instance.
        /// </summary>
        public SimulationChangedNotification(SimulationTaskInfo task)
        {
            // A task here is still sent as a simulation change. TaskChangedNotification carries
            // the task itself on the Tasks thread.
            this.Simulation = new OfflineSimulationInfo(task);
        }

        /// <summary>
        /// Gets the changed <see cref="OfflineSimulationInfo" />.
        /// </summary>
        public OfflineSimulationInfo Simulation { get; }
    }
}
