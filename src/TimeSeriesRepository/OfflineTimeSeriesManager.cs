/*
 * Reads, saves and deletes time series data samples for one offline simulation. Each public method
 * asks the factory for a repository manager scoped to the simulation id. It resolves that
 * simulation's data container by name through GetContainerAsync, then calls the per-type
 * repository for the series with that container. Reads wrap the single series in a list and unwrap
 * the first result. Deletion and the collection save accept only double values. The forecast save
 * converts its samples and delegates to the collection save.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using FendaVia.Em2s;
using FendaVia.Em2s.TimeSeries;
using FendaVia.Em2s.TimeSeries.ForecastData;

namespace FendaVia.Influx.OfflineSimulation.TimeSeriesRepository
{
    public class OfflineTimeSeriesManager : IOfflineTimeSeriesManager
    {
        /// <summary>
        /// Supplies both the repository managers and the data container managers, each created per
        /// call for a given simulation id.
        /// </summary>
        private readonly IOfflineTimeseriesRepositoryFactories offlineSimulationFactory;

        public OfflineTimeSeriesManager(IOfflineTimeseriesRepositoryFactories offlineSimulationFactory)
        {
            this.offlineSimulationFactory = offlineSimulationFactory;
        }

        public async Task DeleteDataSamplesAsync<TValue>(TimeSeriesDataSamplesDeletionCriteria criteria, TimeSeriesDataSamplesDeletionOptions options, int simulationId, CancellationToken cancellationToken = default)
        {
            // The type check runs before any repository or container is fetched, so a non-double
            // call throws without touching storage.
            if (typeof(TValue) != typeof(double))
            {
                throw new System.NotSupportedException();
            }

            // Every factory call in this class passes false as the second argument.
            var timeSeriesRepositoryManager = offlineSimulationFactory.CreateTimeSeriesRepositoryManager(simulationId, false);

            var dataContainer =  await GetContainerAsync(simulationId);

            // Each listed series gets its own repository, but the whole criteria object is passed
            // to every call. The `as` cast yields null for a series that is not a
            // TimeSeriesBase<TValue>.
            foreach (var timeSeriesDeletion in criteria.TimeSeries)
            {
                await timeSeriesRepositoryManager.GetRepository<TValue>(timeSeriesDeletion.TimeSeries as TimeSeriesBase<TValue>).DeleteDataSamplesAsync(dataContainer, criteria, options, cancellationToken);
            }
        }

        public async Task<DataSample<TValue>> GetDataSampleAsync<TValue>(TimeSeriesBase<TValue> timeSeries, InstantTimeSeriesQuery query, int simulationId, CancellationToken cancellationToken = default)
        {
            // The repository query takes a list of series, so the single series is wrapped in a
            // one-element list.
            var queryTimeSeries = new List<TimeSeriesBase<TValue>>() { timeSeries };

            var timeSeriesRepositoryManager = offlineSimulationFactory.CreateTimeSeriesRepositoryManager(simulationId, false);

            var timeSeriesRepository = timeSeriesRepositoryManager.GetRepository<TValue>(timeSeries);

            var dataContainer = await GetContainerAsync(simulationId);

            var result = await timeSeriesRepository.GetDataSamplesAsync(dataContainer, queryTimeSeries.AsReadOnlyList(), query);

            // Takes the first series result and its first sample. Gives null or default when the
            // repository returns no result or no samples.
            return result.FirstOrDefault()?.DataSamples.FirstOrDefault(); 
        }

        public async Task<IReadOnlyList<DataSample<TValue>>> GetDataSamplesAsync<TValue>(TimeSeriesBase<TValue> timeSeries, IntervalTimeSeriesQuery query, int simulationId, CancellationToken cancellationToken = default)
        {
            var queryTimeSeries = new List<TimeSeriesBase<TValue>>() { timeSeries };

            var timeSeriesRepositoryManager = offlineSimulationFactory.CreateTimeSeriesRepositoryManager(simulationId, false);

            var timeSeriesRepository = timeSeriesRepositoryManager.GetRepository<TValue>(timeSeries);

            var dataContainer = await GetContainerAsync(simulationId);

            var result = await timeSeriesRepository.GetDataSamplesAsync(dataContainer, queryTimeSeries.AsReadOnlyList(), query, cancellationToken);

            // Returns null when the repository returns no series result at all.
            return result.FirstOrDefault()?.DataSamples;
        }

        public async Task SaveDataSamplesAsync<TValue>(TimeSeriesBase<TValue> timeSeries, IReadOnlyCollection<DataSample<TValue>> dataSamples, int simulationId, CancellationToken cancellationToken = default)
        {
            var dataContainer = await GetContainerAsync(simulationId);

            var timeSeriesRepositoryManager = offlineSimulationFactory.CreateTimeSeriesRepositoryManager(simulationId, false);

            // Each iteration saves the whole dataSamples collection, not one sample. For example,
            // 3 samples cause 3 save calls, each carrying all 3 samples. An empty collection saves
            // nothing, and the double-only check is then never reached.
            foreach (var _ in dataSamples)
            {
                if (typeof(TValue) != typeof(double))
                {
                    throw new System.NotSupportedException();
                }

                var timeSeriesRepository = timeSeriesRepositoryManager.GetRepository<TValue>(timeSeries);

                await timeSeriesRepository.SaveDataSamplesAsync(dataContainer, new List<TimeSeriesDataSamples<TValue>>
                {
                    new(timeSeries, dataSamples)
                }.AsReadOnlyList(), cancellationToken);

            }
        }

        public async Task SaveDataSamplesAsync<TValue>(TimeSeriesBase<TValue> timeSeries, ForecastDataSamples<TValue> dataSamples, int simulationId, CancellationToken cancellationToken = default)
        {
            // The forecast samples are converted to a list and saved through the collection
            // overload, so the same double-only rule applies.
            var data = dataSamples.DataSamples.AsReadOnlyList();
            await SaveDataSamplesAsync(timeSeries, data, simulationId, cancellationToken);
        }

        private async Task<TimeSeriesDataContainer> GetContainerAsync(int simulationId)
        {
            var dataContainerRepository =
                offlineSimulationFactory.CreateDataContainerManager(simulationId, false);

            // The container is fetched by a name built from the simulation id. A default token is
            // passed, so this lookup ignores the caller's cancellation token.
            return await dataContainerRepository.GetAsync(SimulationConfiguration.GetDataContainerName(simulationId), default);
        }
    }
}
