/*
 * Cleans up an offline simulation asynchronously with cancellation support and returns a boolean
 * outcome.
 */
using FendaVia.Influx.WebApi;
using System.Threading;
using System.Threading.Tasks;

namespace FendaVia.Influx.OfflineSimulation.Tasks
{
    public interface IOfflineSimulationCleaner
    {
        Task<bool> CleanupAsync(OfflineSimulation offlineSimulation, CancellationToken cancellationToken);
    }
}
