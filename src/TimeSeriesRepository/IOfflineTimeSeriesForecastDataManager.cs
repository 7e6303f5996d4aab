/*
 * Reads forecast data for a typed time series within a simulation. One call returns the samples
 * for a forecast data interval query; the other returns the forecasts within a forecast interval
 * query. Both take a cancellation token.
 */
using FendaVia.Em2s.TimeSeries;
using FendaVia.Em2s.TimeSeries.ForecastData;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace FendaVia.Influx.OfflineSimulation.TimeSeriesRepository
{
    public interface IOfflineTimeSeriesForecastDataManager
    {
        Task<ForecastDataSamples<TValue>> GetDataSamplesAsync<TValue>(TimeSeriesBase<TValue> timeSeries, TimeSeriesForecastDataIntervalQuery query, int simulationId, CancellationToken cancellationToken = default);
        Task<IReadOnlyList<Forecast>> GetForecastsAsync<TValue>(TimeSeriesBase<TValue> timeSeries, ForecastIntervalQuery query, int simulationId, CancellationToken cancellationToken = default);
    }
}
