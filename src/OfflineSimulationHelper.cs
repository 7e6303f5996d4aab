namespace FendaVia.Influx.OfflineSimulation
{
    public static class OfflineSimulationHelper
    {
        // The public path segment under which the reverse proxy serves the offline Em2s application of a simulation.
        public static string GetSimulationEndpointName(int simulationId)
        {
            // Simulation 42 gives "simulation-42".
            return $"simulation-{simulationId}";
        }
    }
}
