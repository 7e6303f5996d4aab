/*
 * Reads, deletes and saves typed time-series samples scoped to a simulation id. Reads return one
 * sample for an instant query or a list for an interval query. Deletion goes through criteria and
 * options. Saving accepts either plain samples or forecast samples through two overloads of the
 * same name.
 */
using FendaVia.Em2s.TimeSeries;
using FendaVia.Em2s.TimeSeries.ForecastData;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace FendaVia.Influx.OfflineSimulation.TimeSeriesRepository
{
    public interface IOfflineTimeSeriesManager
    {
        Task<DataSample<TValue>> GetDataSampleAsync<TValue>(TimeSeriesBase<TValue> timeSeries, InstantTimeSeriesQuery query, int simulationId, CancellationToken cancellationToken = default);
        Task<IReadOnlyList<DataSample<TValue>>> GetDataSamplesAsync<TValue>(TimeSeriesBase<TValue> timeSeries, IntervalTimeSeriesQuery query, int simulationId, CancellationToken cancellationToken = default);
        /// <summary>
        /// TValue does not appear in any parameter, so callers must always state it explicitly, for
        /// example DeleteDataSamplesAsync&lt;double&gt;(...).
        /// </summary>
        Task DeleteDataSamplesAsync<TValue>(TimeSeriesDataSamplesDeletionCriteria criteria, TimeSeriesDataSamplesDeletionOptions options, int simulationId, CancellationToken cancellationToken = default);
        Task SaveDataSamplesAsync<TValue>(TimeSeriesBase<TValue> timeSeries, IReadOnlyCollection<DataSample<TValue>> dataSamples, int simulationId, CancellationToken cancellationToken = default);
        /// <summary>
        /// This overload is chosen when forecast samples are passed; a collection of DataSample
        /// selects the one above.
        /// </summary>
        Task SaveDataSamplesAsync<TValue>(TimeSeriesBase<TValue> timeSeries, ForecastDataSamples<TValue> dataSamples, int simulationId, CancellationToken cancellationToken = default);
    }
}
