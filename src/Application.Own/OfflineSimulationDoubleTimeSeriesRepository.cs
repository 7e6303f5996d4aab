using System;
using System.Collections.Generic;
using System.Linq;
using FendaVia.Em2s;
using FendaVia.Em2s.Configuration;
using FendaVia.Em2s.TimeSeries;

namespace FendaVia.Influx.OfflineSimulation
{
    // Scalar (double) samples of a simulation's time series, over the simulation period, in the simulation's data container.
    public class OfflineSimulationDoubleTimeSeriesRepository : IOfflineSimulationTimeSeriesRepository<double>
    {
        private readonly IOfflineSimulationRepository simulationRepository;
        private readonly IConfigurationRepositoriesFactory configurationRepositoriesFactory;
        private readonly IOfflineTimeseriesRepositoryFactories timeSeriesRepositoryFactories;

        public OfflineSimulationDoubleTimeSeriesRepository(IOfflineSimulationRepository simulationRepository,
            IConfigurationRepositoriesFactory configurationRepositoriesFactory,
            IOfflineTimeseriesRepositoryFactories timeSeriesRepositoryFactories)
        {
            this.simulationRepository = simulationRepository;
            this.configurationRepositoriesFactory = configurationRepositoriesFactory;
            this.timeSeriesRepositoryFactories = timeSeriesRepositoryFactories;
        }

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

        public IReadOnlyList<SimulationTimeSeriesDataSamples<double>> GetDataSamples(int simulationId, List<SimulationTimeSeries> timeSeriesIds)
        {
            OfflineSimulation simulation = simulationRepository.GetSimulation(simulationId);
            return Read(simulation, GetSeries(simulation, timeSeriesIds.Select(series => series.Id)));
        }

        public void SaveDataSamples(int simulationId, IEnumerable<SimulationTimeSeriesDataSamples<double>> timeSeriesDataSamples)
        {
            OfflineSimulation simulation = simulationRepository.GetSimulation(simulationId);
            List<SimulationTimeSeriesDataSamples<double>> items = timeSeriesDataSamples.ToList();
            Dictionary<Guid, TimeSeriesBase<double>> series = GetSeries(simulation, items.Select(item => item.Id)).ToDictionary(s => s.Id);
            ITimeSeriesRepositoryManager repositoryManager = timeSeriesRepositoryFactories.CreateTimeSeriesRepositoryManager(simulationId, false);
            TimeSeriesDataContainer container = GetContainer(simulationId);
            foreach (SimulationTimeSeriesDataSamples<double> item in items.Where(item => series.ContainsKey(item.Id)))
            {
                DataSample<double>[] samples = item.DataSamples
                    .Select(sample => new DataSample<double>(ToUtc(sample.Time), sample.Value))
                    .ToArray();
                TimeSeriesBase<double> timeSeries = series[item.Id];
                repositoryManager.GetRepository<double>(timeSeries)
                    .SaveDataSamplesAsync(container, new List<TimeSeriesDataSamples<double>> { new(timeSeries, samples) }.AsReadOnlyList())
                    .GetAwaiter().GetResult();
            }
        }

        private IReadOnlyList<SimulationTimeSeriesDataSamples<double>> Read(OfflineSimulation simulation, IEnumerable<TimeSeriesBase<double>> series)
        {
            ITimeSeriesRepositoryManager repositoryManager = timeSeriesRepositoryFactories.CreateTimeSeriesRepositoryManager(simulation.Id, false);
            TimeSeriesDataContainer container = GetContainer(simulation.Id);
            var query = new IntervalTimeSeriesQuery(simulation.Start, simulation.End ?? DateTime.UtcNow);
            var result = new List<SimulationTimeSeriesDataSamples<double>>();
            foreach (TimeSeriesBase<double> timeSeries in series)
            {
                var samples = repositoryManager.GetRepository<double>(timeSeries)
                    .GetDataSamplesAsync(container, new List<TimeSeriesBase<double>> { timeSeries }.AsReadOnlyList(), query)
                    .GetAwaiter().GetResult()
                    .FirstOrDefault()?.DataSamples ?? Array.Empty<DataSample<double>>();
                result.Add(new SimulationTimeSeriesDataSamples<double>(timeSeries,
                    samples.Select(sample => new DataSampleItem<double>(sample) { Time = sample.Time, Value = sample.Value })));
            }

            return result;
        }

        private IEnumerable<TimeSeriesBase<double>> GetSeries(OfflineSimulation simulation, IEnumerable<Guid> ids)
        {
            var wanted = new HashSet<Guid>(ids);
            using IConfigurationRepository configurationRepository = CreateConfigurationRepository(simulation);
            return configurationRepository.Get(new ObjectCriteria { FlattenEmbedded = true })
                .OfType<TimeSeriesBase<double>>()
                .Where(series => wanted.Contains(series.Id))
                .ToArray();
        }

        private IConfigurationRepository CreateConfigurationRepository(OfflineSimulation simulation)
        {
            return configurationRepositoriesFactory.CreateConfigurationRepository(simulationRepository.GetVersion(simulation.ConfigurationVersionId));
        }

        private TimeSeriesDataContainer GetContainer(int simulationId)
        {
            return timeSeriesRepositoryFactories.CreateDataContainerManager(simulationId, false)
                .GetAsync(SimulationConfiguration.GetDataContainerName(simulationId))
                .GetAwaiter().GetResult();
        }

        private static DateTime ToUtc(DateTime time)
        {
            return time.Kind == DateTimeKind.Local ? time.ToUniversalTime() : DateTime.SpecifyKind(time, DateTimeKind.Utc);
        }
    }
}
