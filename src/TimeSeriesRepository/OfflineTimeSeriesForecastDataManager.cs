using FendaVia.Em2s;
using FendaVia.Em2s.TimeSeries;
using FendaVia.Em2s.TimeSeries.ForecastData;

namespace FendaVia.Influx.OfflineSimulation.TimeSeriesRepository
{
    /// <summary>
    /// Forecast queries are answered from the plain samples of a simulation's offline time series.
    /// </summary>
    public class OfflineTimeSeriesForecastDataManager : IOfflineTimeSeriesForecastDataManager
    {
        private readonly IOfflineTimeSeriesManager offlineTimeSeriesManager;

        public OfflineTimeSeriesForecastDataManager(IOfflineTimeSeriesManager offlineTimeSeriesManager)
        {
            this.offlineTimeSeriesManager = offlineTimeSeriesManager;
        }

        /// <summary>
        /// Restituisce l'insieme dei campioni relativi alla <see cref="ForecastDataSamples{TValue}"/>
        /// </summary>
        /// <param name="timeSeries">serie temporale origine dei dati</param>
        /// <param name="query">Filtro di ricerca</param>
        /// <param name="cancellationToken">token di notifica della cancellazione del metodo</param>
        public async Task<ForecastDataSamples<TValue>> GetDataSamplesAsync<TValue>(TimeSeriesBase<TValue> timeSeries,
            TimeSeriesForecastDataIntervalQuery query, int simulationId,  CancellationToken cancellationToken = default)
        {
            // Only query.DataSamplesQuery selects the samples. query.Time only labels the result
            // as one forecast.
            var result = await offlineTimeSeriesManager.GetDataSamplesAsync(timeSeries, query.DataSamplesQuery, simulationId, cancellationToken);

            return new ForecastDataSamples<TValue>(new Forecast(query.Time), result);
        }

        /// <summary>
        /// Restituisce l'insieme dei forecasts di una <see cref="TimeSeriesBase{TValue}"/>
        /// </summary>
        /// <param name="timeSeries">serie temporale origine dei dati</param>
        /// <param name="query">Filtro di ricerca</param>
        /// <param name="cancellationToken">token di notifica della cancellazione del metodo</param>
        public async Task<IReadOnlyList<Forecast>> GetForecastsAsync<TValue>(TimeSeriesBase<TValue> timeSeries,
            ForecastIntervalQuery query, int simulationId, CancellationToken cancellationToken = default)
        {
            IntervalTimeSeriesQuery consultationTimeQuery =
                new IntervalTimeSeriesQuery(query.StartTime, query.EndTime);

            // Each sample in the interval becomes a Forecast built from its time. Samples at 10:00
            // and 11:00 give two forecasts, equal times give duplicates, and an empty interval
            // gives an empty list.
            var result = (await offlineTimeSeriesManager.GetDataSamplesAsync(timeSeries,
                consultationTimeQuery, simulationId, cancellationToken))
                .Select(ds => new Forecast(ds.Time)).ToList();
            return result.AsReadOnlyList();
        }
    }
}
