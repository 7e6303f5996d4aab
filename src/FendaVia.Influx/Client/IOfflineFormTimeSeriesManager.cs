/*
 * Reads observed and forecast samples of one typed time series, each tagged with a column id, over
 * a window whose end is optional. The other call writes form time series back under a form time
 * context. Both calls are cancellable.
 */
using FendaVia.Em2s.TimeSeries;
using FendaVia.Em2s.TimeSeries.ForecastData;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace FendaVia.Influx.Client
{
	public interface IOfflineFormTimeSeriesManager
	{
		Task<IReadOnlyList<DataSamplesWithColumnId<T>>> GetObservedAndForecastDataSamplesWithColumnIdAsync<T>(TimeSeriesBase<T> timeSeriesBase, TimeContext timeContext, DateTime startTime, DateTime? endTime = null, CancellationToken cancellationToken = default);
		Task UpdateTimeSeriesAsync(FormItemsTimeContextRequest formTimeContext, IReadOnlyList<FormTimeSeriesRequest> formTimeSeriesList, CancellationToken cancellationToken = default);
    }
}
