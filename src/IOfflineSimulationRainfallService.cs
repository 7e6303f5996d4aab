/*
 * Clears or copies the rainfall data of a simulation within a given context. Both calls are
 * asynchronous.
 */
using System.Threading.Tasks;

namespace FendaVia.Influx.OfflineSimulation
{
    public interface IOfflineSimulationRainfallService
    {
        Task ClearRainfallDataAsync(OfflineSimulationContext context, OfflineSimulation simulation);
        Task CopyRainfallDataAsync(OfflineSimulationContext context, OfflineSimulation simulation);
    }
}
