/*
 * Builds the per-simulation container name, for example OfflineSimulation_42 for id 42.
 */
namespace FendaVia.Influx.OfflineSimulation
{
    internal static class SimulationHelper
    {
        public static string BuildContainerName(int simulationId)
        {
            return $"OfflineSimulation_{simulationId:0}";
        }
    }
}
