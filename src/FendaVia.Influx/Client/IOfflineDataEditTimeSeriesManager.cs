/*
 * Reads the time series behind a set of forms over a window that starts at startTime and ends at
 * endTime, which is optional. Saves edited form series back. Both calls are asynchronous and take
 * a cancellation token.
 */
using FendaVia.Em2s.TimeSeries;
using FendaVia.Em2s.TimeSeries.ForecastData;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace FendaVia.Influx.Client
{
    public interface IOfflineDataEditTimeSeriesManager 
    {
        Task<IReadOnlyList<FormDetailsResponse>> GetTimeSeriesFromFormsAsync(IEnumerable<Guid> formIds, TimeContext timeContext, DateTime startTime, DateTime? endTime = null, CancellationToken cancellationToken = default);
        Task SaveTimeSeriesAsync(FormItemsTimeContextRequest timeContext, IEnumerable<FormTimeSeriesRequest> formTimeSeriesList, CancellationToken cancellationToken = default);

    }
}
