/*
 * Builds per-simulation time series, forecast and data container managers, each bound to the
 * connection string looked up from the simulation id. When reInstantiate is true, each Create
 * method replaces its cached manager field with a new manager built on that string. When it is
 * false, the method returns whatever manager the field currently holds, which is the injected one
 * until the first rebuild. The three fields are cached independently, so each holds the manager
 * built last, and a call with another simulation id replaces the previous manager of that kind.
 */
using Microsoft.Extensions.Options;
using FendaVia.Em2s;
using FendaVia.Em2s.TimeSeries;
using FendaVia.Em2s.TimeSeries.ForecastData.Sql;
using FendaVia.Em2s.TimeSeries.Sql;
using FendaVia.Influx.TimeSeries;

namespace FendaVia.Influx.OfflineSimulation
{
    /// <inheritdoc cref="IOfflineTimeseriesRepositoryFactories"/>
    public class OfflineTimeseriesRepositoryFactories : IOfflineTimeseriesRepositoryFactories
    {
        private readonly IInfluxTimeSeriesRepositoryFactory factory;
        private readonly ISiteApplicationInstance application;

        /// <summary>
        /// Not readonly: seeded by the constructor and overwritten by the Create methods whenever
        /// they rebuild.
        /// </summary>
        private ITimeSeriesRepositoryManager timeSeriesRepositoryManager;
        private Em2s.TimeSeries.ForecastData.ITimeSeriesForecastDataRepositoryManager timeSeriesForecastDataRepositoryManager;
        private ITimeSeriesDataContainerManager timeSeriesDataContainerManager;

        /// <summary>
        /// Constructor per instanziare la classe <see cref="OfflineTimeseriesRepositoryFactories"/>
        /// </summary>
        public OfflineTimeseriesRepositoryFactories(IInfluxTimeSeriesRepositoryFactory factory,
            ISiteApplicationInstance application,
            ITimeSeriesRepositoryManager timeSeriesRepositoryManager,
            Em2s.TimeSeries.ForecastData.ITimeSeriesForecastDataRepositoryManager timeSeriesForecastDataRepositoryManager,
            ITimeSeriesDataContainerManager timeSeriesDataContainerManager)
        {
            this.factory = factory;
            this.application = application;
            this.timeSeriesRepositoryManager = timeSeriesRepositoryManager;
            this.timeSeriesForecastDataRepositoryManager = timeSeriesForecastDataRepositoryManager;
            this.timeSeriesDataContainerManager = timeSeriesDataContainerManager;
        }

        /// <summary>
        /// Crea un nuovo repository offline time series
        /// </summary>
        public ITimeSeriesRepositoryManager CreateTimeSeriesRepositoryManager(int simulationId, bool reInstantiate = true)
        {
            var conn = SimulationConfiguration.GetConnectionString(simulationId);
            // With reInstantiate false the simulationId has no effect on the result; the manager
            // from an earlier call, or the injected one, is returned as is.
            if (reInstantiate)
            {
                // Wraps the options in IOptions so the Influx manager receives the connection
                // string like injected configuration, alongside the shared factory and
                // application.
                var sqloption = Options.Create(new SqlTimeSeriesRepositoryManagerOptions() { ConnectionString = conn });
                timeSeriesRepositoryManager = new InfluxTimeSeriesRepositoryManager(factory, application, sqloption);
            }
            return timeSeriesRepositoryManager;
        }

        /// <summary>
        /// Crea un nuovo repository offline forecast ts
        /// </summary>
        public Em2s.TimeSeries.ForecastData.ITimeSeriesForecastDataRepositoryManager CreateTimeSeriesForecastRepositoryManager(int simulationId, bool reInstantiate = true)
        {
            var conn = SimulationConfiguration.GetConnectionString(simulationId);
            if (reInstantiate)
            {
                var sqloption =
                    Options.Create(new SqlTimeSeriesForecastDataRepositoryManagerOptions() { ConnectionString = conn });
                // Follows the same rebuild rule as the time series manager, but with
                // forecast-specific options and the Influx forecast manager.
                timeSeriesForecastDataRepositoryManager = new Em2sExtensions.TimeSeries.InfluxForecastTimeSeriesRepositoryManager(factory, application, sqloption);
            }
            return timeSeriesForecastDataRepositoryManager;
        }

        /// <summary>
        /// Crea un nuovo repository offline DataContainer
        /// </summary>
        public ITimeSeriesDataContainerManager CreateDataContainerManager(int simulationId, bool reInstantiate = true)
        {
            var conn = SimulationConfiguration.GetConnectionString(simulationId);
            if (reInstantiate)
            {
                // Unlike the other two, this manager sits on a SQL repository created here rather
                // than going through the Influx factory.
                SqlTimeSeriesDataContainerRepository repository = new SqlTimeSeriesDataContainerRepository(Options.Create(new SqlTimeSeriesDataContainerRepositoryOptions() { ConnectionString = conn }));
                timeSeriesDataContainerManager = new TimeSeriesDataContainerManager(repository);
            }
            return timeSeriesDataContainerManager;
        }
    }
}
