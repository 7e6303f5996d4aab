/*
 * Copies the public visualization URL of each loaded simulation onto simulation descriptions,
 * matching them by id.
 */
using FendaVia.Em2s;

namespace FendaVia.Influx.OfflineSimulation
{
    public static class VisualizationUrlMapper
    {
        /// <summary>
        /// Array entries with no loaded counterpart keep their current VisualizationUrl.
        /// </summary>
        public static void MapVisualizationUrl(this OfflineSimulationInfo[] offlineSimulationInfos, IEnumerable<VisualizationSimulation> loadedSimulations)
        {
            foreach (var loadedSimulation in loadedSimulations)
            {
                // SingleOrDefault throws if the array holds two entries with the same id.
                var loaded = offlineSimulationInfos.SingleOrDefault(simulation =>
                    simulation.Id == loadedSimulation.Simulation.Id);

                if (loaded != null)
                {
                    loaded.VisualizationUrl = loadedSimulation.Url;
                }
            }
        }

        /// <summary>
        /// Add visualization URL information to the simulation task info
        /// </summary>
        /// <param name="simulationTaskInfo"><see cref="SimulationTaskInfo"/></param>
        /// <param name="loadedSimulations">Results from <see cref="IVisualizationManager.GetLoadedSimulations"/></param>
        public static void MapVisualizationUrl(this SimulationTaskInfo simulationTaskInfo, IEnumerable<VisualizationSimulation> loadedSimulations)
        {
            ValidationHelper.IsNotNull(simulationTaskInfo.Simulation, "Simulation");
            ValidationHelper.IsNotNull(loadedSimulations, "loadedSimulations");

            var loaded = loadedSimulations.FirstOrDefault(l => l.Simulation.Id == simulationTaskInfo.Simulation.Id);

            // Assigned unconditionally, so a simulation that is not loaded gets a null URL,
            // replacing any earlier value.
            simulationTaskInfo.Simulation.VisualizationUrl = loaded?.Url;
        }
    }
}
