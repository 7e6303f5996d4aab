/*
 * Reads and writes the double-valued samples of an offline simulation's time series. Each public
 * method loads the simulation by id and opens a configuration repository for its configuration
 * version to turn ids into time series entities. Reads go through the time series manager over the
 * simulation period, while writes go straight to the simulation's data container through a
 * repository manager. Async calls are blocked on with GetAwaiter().GetResult(), so the methods run
 * synchronously on the caller's thread.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FendaVia.Em2s;
using FendaVia.Em2s.Configuration;
using FendaVia.Em2s.TimeSeries;
using FendaVia.Influx.OfflineSimulation.TimeSeriesRepository;

namespace FendaVia.Influx.OfflineSimulation
{
    // Scalar (double) samples of a simulation's time series, over the simulation period, in the simulation's data container.
    public class OfflineSimulationDoubleTimeSeriesRepository : IOfflineSimulationTimeSeriesRepository<double>
    {
        private readonly IOfflineSimulationRepository simulationRepository;
        private readonly IConfigurationRepositoriesFactory configurationRepositoriesFactory;
        private readonly IOfflineTimeseriesRepositoryFactories timeSeriesRepositoryFactories;
        private readonly IOfflineTimeSeriesManager timeSeriesManager;

        public OfflineSimulationDoubleTimeSeriesRepository(IOfflineSimulationRepository simulationRepository,
            IConfigurationRepositoriesFactory configurationRepositoriesFactory,
            IOfflineTimeseriesRepositoryFactories timeSeriesRepositoryFactories,
            IOfflineTimeSeriesManager timeSeriesManager)
        {
            this.simulationRepository = simulationRepository;
            this.configurationRepositoriesFactory = configurationRepositoriesFactory;
            this.timeSeriesRepositoryFactories = timeSeriesRepositoryFactories;
            this.timeSeriesManager = timeSeriesManager;
        }

        /// <summary>
        /// Collects each public non-indexed property whose declared type implements
        /// ITimeSeriesBase, plus the entity itself. OfType then keeps only
        /// TimeSeriesBase&lt;double&gt; values, so null properties and series of other sample types
        /// are dropped, and an entity that is itself a double series is read too.
        /// </summary>
        public IReadOnlyList<SimulationTimeSeriesDataSamples<double>> GetEntityDataSamples(int simulationId, Guid entityId)
        {
            OfflineSimulation simulation = simulationRepository.GetSimulation(simulationId);
            IEntityBase entity;
            using (IConfigurationRepository configurationRepository = CreateConfigurationRepository(simulation))
            {
                entity = configurationRepository.Get(entityId);
            }

            IEnumerable<TimeSeriesBase<double>> series = entity.GetType().GetProperties()
                .Where(property => typeof(ITimeSeriesBase).IsAssignableFrom(property.PropertyType) && property.GetIndexParameters().Length == 0)
                .Select(property => property.GetValue(entity))
                .Append(entity)
                .OfType<TimeSeriesBase<double>>();
            return Read(simulation, series);
        }

        public IReadOnlyList<SimulationTimeSeriesDataSamples<double>> GetDataSamples(int simulationId, List<SimulationTimeSeries> timeSeries)
        {
            OfflineSimulation simulation = simulationRepository.GetSimulation(simulationId);
            using IConfigurationRepository configurationRepository = CreateConfigurationRepository(simulation);
            // Ids that do not resolve to a double series are skipped, so the result can be shorter
            // than the request. Read materializes with ToList, so the lazy lookups run while the
            // configuration repository is still open.
            return Read(simulation, timeSeries.Select(series => configurationRepository.Get(series.Id)).OfType<TimeSeriesBase<double>>());
        }

        public void SaveDataSamples(int simulationId, IEnumerable<SimulationTimeSeriesDataSamples<double>> timeSeriesDataSamples)
        {
            OfflineSimulation simulation = simulationRepository.GetSimulation(simulationId);
            using IConfigurationRepository configurationRepository = CreateConfigurationRepository(simulation);
            // Not IOfflineTimeSeriesManager.SaveDataSamplesAsync: it writes the whole set once per sample.
            ITimeSeriesRepositoryManager repositoryManager = timeSeriesRepositoryFactories.CreateTimeSeriesRepositoryManager(simulationId, false);
            TimeSeriesDataContainer container = timeSeriesRepositoryFactories.CreateDataContainerManager(simulationId, false)
                .GetAsync(SimulationConfiguration.GetDataContainerName(simulationId))
                .GetAwaiter().GetResult();
            foreach (SimulationTimeSeriesDataSamples<double> item in timeSeriesDataSamples)
            {
                // Items whose id is not a double series in the simulation's configuration are
                // skipped without error.
                if (configurationRepository.Get(item.Id) is not TimeSeriesBase<double> timeSeries)
                {
                    continue;
                }

                DataSample<double>[] samples = item.DataSamples
                    .Select(sample => new DataSample<double>(ToUtc(sample.Time), sample.Value))
                    .ToArray();
                // Each item is saved in its own call with a one-element list, always against the
                // same container.
                repositoryManager.GetRepository<double>(timeSeries)
                    .SaveDataSamplesAsync(container, new List<TimeSeriesDataSamples<double>> { new(timeSeries, samples) }.AsReadOnlyList())
                    .GetAwaiter().GetResult();
            }
        }

        private IReadOnlyList<SimulationTimeSeriesDataSamples<double>> Read(OfflineSimulation simulation, IEnumerable<TimeSeriesBase<double>> series)
        {
            // The window runs from the simulation start to its end, or to the current UTC time
            // while End is null. A null result from the manager becomes an empty sequence, so
            // every series still gets an entry.
            var query = new IntervalTimeSeriesQuery(simulation.Start, simulation.End ?? DateTime.UtcNow);
            return series
                .Select(timeSeries => new SimulationTimeSeriesDataSamples<double>(timeSeries,
                    (timeSeriesManager.GetDataSamplesAsync(timeSeries, query, simulation.Id).GetAwaiter().GetResult() ?? Array.Empty<DataSample<double>>())
                    .Select(sample => new DataSampleItem<double>(sample))))
                .ToList();
        }

        private IConfigurationRepository CreateConfigurationRepository(OfflineSimulation simulation)
        {
            // Ids resolve against the configuration version recorded on the simulation.
            return configurationRepositoriesFactory.CreateConfigurationRepository(simulationRepository.GetVersion(simulation.ConfigurationVersionId));
        }

        private static DateTime ToUtc(DateTime time)
        {
            // Local times are converted, while Utc and Unspecified values keep their clock value
            // and are only labeled Utc. For example, 10:00 Unspecified stays 10:00 UTC, and 10:00
            // Local on a UTC+2 machine becomes 08:00 UTC.
            return time.Kind == DateTimeKind.Local ? time.ToUniversalTime() : DateTime.SpecifyKind(time, DateTimeKind.Utc);
        }
    }
}
