/*
 * Wraps the standard TimeSeriesDataContainerManager so that every lookup in an offline run
 * resolves to the single container named after the simulation id, whatever name is requested.
 * Searching by criteria is not supported and throws.
 */
using FendaVia.Em2s.TimeSeries;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace FendaVia.Influx.OfflineSimulation
{
    public class OfflineEm2sTimeSeriesDataContainerManager : ITimeSeriesDataContainerManager
    {
        private readonly OfflineEm2sApplicationOptions offlineEm2SApplicationOptions;
        private readonly TimeSeriesDataContainerManager timeSeriesDataContainerManager;

        public OfflineEm2sTimeSeriesDataContainerManager(OfflineEm2sApplicationOptions offlineEm2SApplicationOptions,
            ITimeSeriesDataContainerRepository repository)
        {
            this.offlineEm2SApplicationOptions = offlineEm2SApplicationOptions;
            timeSeriesDataContainerManager = new TimeSeriesDataContainerManager(repository);
        }

        public Task<TimeSeriesDataContainer> GetAsync(string name, CancellationToken cancellationToken = default)
        {
            // The name argument is ignored. For simulation 7, every call reads the container
            // OfflineSimulation_7.
            return timeSeriesDataContainerManager.GetAsync(offlineEm2SApplicationOptions.DataContainerName, cancellationToken);
        }

        public Task<IReadOnlyList<TimeSeriesDataContainer>> FindAsync(TimeSeriesDataContainerCriteria criteria, CancellationToken cancellationToken = default)
        {
            throw new NotSupportedException("Invalidation operation in simulation mode");
        }
    }
}
