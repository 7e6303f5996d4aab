namespace FendaVia.Influx.OfflineSimulation
{
    /// <summary>
    /// Simulazione precaricata in memoria
    /// </summary>
    public class VisualizationSimulation
    {
        /// <summary>
        /// State starts at the enum default. VisualizationManager lists and unloads it only once it
        /// is Loaded.
        /// </summary>
        public VisualizationSimulation(OfflineSimulation simulation, string url)
        {
            this.Simulation = simulation;
            Url = url;
        }

        /// <summary>
        /// Simulazione
        /// </summary>
        public OfflineSimulation Simulation { get; }

        /// <summary>
        /// url di connessione interno per altri servizi
        /// </summary>
        public string Url { get; }

        /// <summary>
        /// stato interno
        /// </summary>
        public VisualizationSimulationState State { get; set; }
    }
}
