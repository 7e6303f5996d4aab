/*
 * Creates time-series, forecast and data-container managers for a simulation id. reInstantiate
 * defaults to true when omitted.
 */
using FendaVia.Em2s.TimeSeries;
using FendaVia.Em2s.TimeSeries.ForecastData;

namespace FendaVia.Influx.OfflineSimulation
{
    public interface IOfflineTimeseriesRepositoryFactories
    {
        ITimeSeriesRepositoryManager CreateTimeSeriesRepositoryManager(int simulationId, bool reInstantiate = true);
        ITimeSeriesForecastDataRepositoryManager CreateTimeSeriesForecastRepositoryManager(int simulationId, bool reInstantiate = true);
        ITimeSeriesDataContainerManager CreateDataContainerManager(int simulationId, bool reInstantiate = true);
    }
}
