using FendaVia.Em2s;
using FendaVia.Em2s.TimeSeries;
using FendaVia.Influx.Utils.FutureTime;
using Microsoft.Extensions.Logging;
using FendaVia.Influx.TimeSeries;
using FendaVia.Influx.TimeSeries.DataContainer;
using FendaVia.Influx.TimeSeries.Forecast;

namespace FendaVia.Influx.OfflineSimulation
{
    /// <summary>
    /// For times in the future the latest forecast sample is returned; for past and present times
    /// an instant query goes to the time series manager.
    /// </summary>
    public class OfflineModelFutureFallbackTimeSeriesService : ModelFutureFallbackTimeSeriesServiceBase, IModelFutureFallbackTimeSeriesService
    {
        private readonly ITimeSeriesManager timeSeriesManager;
        private readonly IFutureTimeService futureTimeService;
        private readonly ILogger<FutureFallbackTimeSeriesService> logger;

        /// <summary>
        /// Constructor per instanziare la classe <see cref="OfflineModelFutureFallbackTimeSeriesService"/>
        /// </summary>
        public OfflineModelFutureFallbackTimeSeriesService(
            ITimeSeriesManager timeSeriesManager,
            IFutureTimeService futureTimeService, ILogger<FutureFallbackTimeSeriesService> logger)
        {
            ValidationHelper.IsNotNull(logger);
            this.timeSeriesManager = timeSeriesManager;
            this.futureTimeService = futureTimeService;
            this.logger = logger;
        }

        /// <summary>
        /// Restituisce la DataSample che precede quella richiesta
        /// </summary>
        /// <param name="modeledTimeSeries">La serie temporale origine</param>
        /// <param name="time">indica l'istante di riferimento del dato</param>
        /// <param name="cancellationToken">notifica l'eventuale cancellazione del metodo</param>
        public async Task<DataSample<double>> GetDataSampleAsync(TimeSeriesBase<double> modeledTimeSeries, DateTime time,
            CancellationToken cancellationToken = default)
        {
            ValidationHelper.IsNotNull(modeledTimeSeries);
            // The time must be UTC, because both the future-time check and the instant query read
            // it as UTC.
            ValidationHelper.IsUtcDateTime(time);

            // Only the past and present path uses this query, and it asks only for samples that
            // are valid and not missing.
            var timeSeriesQueryInstant = new InstantTimeSeriesQuery(time)
            {
                IsValid = true,
                IsMissing = false
            };

            // forecast only for issuing time in future
            if (futureTimeService.IsFutureTime(time))
                return await GetLastForecastDataSampleAsync(modeledTimeSeries, time, cancellationToken)
                    .ConfigureAwait(false);

            // normal query for past and now issuing time
            return await timeSeriesManager.GetDataSampleAsync(modeledTimeSeries, timeSeriesQueryInstant, cancellationToken);
        }
    }
}
