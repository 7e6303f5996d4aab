/*
 * Purges an offline simulation that is already flagged as deleted. It first looks up the matching
 * simulation record by id, then finds the time series data container whose name is built from the
 * same id, and purges that container. Only after the purge step succeeds is the simulation record
 * itself deleted. Every failed check logs an error and returns false. Those checks are: not
 * flagged deleted, no simulation record, or more than one container with that name.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using FendaVia.Em2s;
using FendaVia.Em2s.Execution;
using FendaVia.Em2s.TimeSeries;
using FendaVia.Influx.Execution;

namespace FendaVia.Influx.OfflineSimulation.Tasks
{
    public class OfflineSimulationCleaner : IOfflineSimulationCleaner
    {
        private readonly ILogger<OfflineSimulationCleaner> logger;
        /// <summary>
        /// The simulation record lookup and the final deletion both go through this manager.
        /// </summary>
        private readonly ISimulationManager simulationManager;
        private readonly IPurgeTimeSeriesRepository purgeTimeSeriesRepository;
        private readonly ITimeSeriesDataContainerRepository timeSeriesDataContainerRepository;

        /// <summary>
        /// ctor.
        /// </summary>
        /// <param name="simulationManager">Simulation Manager</param>
        /// <param name="purgeTimeSeriesRepository">Purge Time Series Repository</param>
        /// <param name="timeSeriesDataContainerRepository">Time Series Data Container</param>
        /// <param name="logger">Logger.</param>
        public OfflineSimulationCleaner(ISimulationManager simulationManager, IPurgeTimeSeriesRepository purgeTimeSeriesRepository, ITimeSeriesDataContainerRepository timeSeriesDataContainerRepository, ILogger<OfflineSimulationCleaner> logger)
        {
            this.logger = logger;
            this.simulationManager = simulationManager;
            this.purgeTimeSeriesRepository = purgeTimeSeriesRepository;
            this.timeSeriesDataContainerRepository = timeSeriesDataContainerRepository;
        }

        /// <inheritdoc cref="IOfflineSimulationCleaner.CleanupAsync"/>
        public async Task<bool> CleanupAsync(OfflineSimulation offlineSimulation, CancellationToken cancellationToken)
        {
            ValidationHelper.IsNotNull(offlineSimulation, nameof(offlineSimulation));

            // A simulation not yet flagged Deleted is refused before any lookup, so its data and
            // record stay in place.
            if (!offlineSimulation.Deleted)
            {
                logger.LogError("Offline simulation {simulationId} is not marked as deleted. It can't be purged", offlineSimulation.Id);

                return false;
            }

            logger.LogInformation("Start purge of the simulation {Simulation}",offlineSimulation.Name);

            var simulationCriteria = new SimulationCriteria()
            {
                SimulationId = offlineSimulation.Id
            };

            // SingleOrDefault gives null when no simulation matches the id, which is handled
            // below. It throws if more than one matches.
            var em2sSimulation = simulationManager.Get(simulationCriteria).SingleOrDefault();

            if (em2sSimulation == null)
            {
                logger.LogError("Simulation {simulationId} doesn't exist", offlineSimulation.Id);
                return false;
            }

            // The container name is derived from the simulation id alone, so the name lookup below
            // finds only this simulation's container.
            var containerName = SimulationHelper.BuildContainerName(offlineSimulation.Id);

            var containerCriteria = new TimeSeriesDataContainerCriteria()
            {
                Name = containerName
            };

            var simulationContainers = await timeSeriesDataContainerRepository.FindAsync(containerCriteria).ConfigureAwait(false);

            // The container is purged before the record is deleted. If several containers match,
            // the method returns here and the simulation record is left undeleted.
            if (!PurgeDataContainer(simulationContainers, containerName, cancellationToken))
            {
                return false;
            }

            // Reached only when there was no container or exactly one container was purged.
            simulationManager.Delete(em2sSimulation);

            logger.LogInformation("End of purge of the simuluation {Simulation}", offlineSimulation);

            return true;
        }

        /// <summary>
        /// Returns true when there was nothing to purge or the single container was handed to the
        /// purge repository. Returns false when the name matched several containers.
        /// </summary>
        private bool PurgeDataContainer(IReadOnlyList<ITimeSeriesDataContainerInfo> simulationContainers,
            string containerName, CancellationToken cancellationToken)
        {
            // An empty result counts as success, so a simulation that never stored data can still
            // have its record deleted.
            if (simulationContainers.Count == 0) //No container for this simulation
            {
                return true;
            }

            // With two or more matches, none is purged, because the code does not choose which one
            // belongs to the simulation.
            if (simulationContainers.Count > 1)
            {
                logger.LogError("A single container was expected for {containerName}", containerName);

                return false;
            }

            var simulationContainer = simulationContainers[0];

            // A new TimeSeriesDataContainer is built from the found container's Id and Name and
            // passed to the purge repository.
            purgeTimeSeriesRepository.PurgeDataContainer(new TimeSeriesDataContainer(simulationContainer.Id!.Value, simulationContainer.Name),
                cancellationToken);

            return true;
        }
    }
}
