/*
 * Decides whether a UTC time lies after the creation date of the configured offline simulation.
 * The simulation is loaded from the repository lazily and cached until the configured simulation
 * id changes.
 */
using System;
using FendaVia.Em2s;
using FendaVia.Influx.OfflineSimulation;

namespace FendaVia.Influx.Utils.FutureTime
{
    public class OfflineFutureTimeService : IFutureTimeService
    {
        private readonly IOfflineSimulationRepository offlineSimulationRepository;
        private readonly OfflineEm2sApplicationOptions options;
        private OfflineSimulation.OfflineSimulation simulation;


        public OfflineFutureTimeService(IOfflineSimulationRepository offlineSimulationRepository, OfflineEm2sApplicationOptions options)
        {
            this.offlineSimulationRepository = offlineSimulationRepository;
            this.options = options;
        }

        public bool IsFutureTime(DateTime dateTime)
        {
            ValidationHelper.IsUtcDateTime(dateTime);
            // Reloads when nothing is cached yet (a null id differs) or the options now name
            // another simulation; otherwise the cached creation date is reused.
            if (simulation?.Id != options.SimulationId)
            {
                simulation = offlineSimulationRepository.GetSimulation(options.SimulationId);
            }
            return dateTime > simulation.CreationDate;
        }
    }
}
