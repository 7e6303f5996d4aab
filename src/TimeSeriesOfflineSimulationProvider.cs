/*
 * Serves time-series reads for an offline simulation, hiding or reshaping values relative to a
 * simulated clock according to an option looked up per series id. One simulationTime field,
 * rounded to seconds and movable through SetSimulationTime, is shared by every read method.
 * GetBestDataSamplesUsingValidityAsync picks a path from the series option, gets observed samples
 * through GetDataSamplesUsingValidityAsync, and then either appends the latest forecast after the
 * last observation or stitches several forecasts together.
 * GetLastForecastDataSamplesUsingValidityAsync combines one observed sample at the forecast time
 * with the last matching forecast. Two static helpers copy validity and flag options onto queries
 * and turn forecast results into samples without missing values.
 */
using FendaVia.Em2s.TimeSeries;
using FendaVia.Em2s.TimeSeries.ForecastData;
using FendaVia.Influx.TimeSeries;
using static FendaVia.Em2s.DateTimeHelper;

namespace FendaVia.Influx.OfflineSimulation;

public sealed class TimeSeriesOfflineSimulationProvider : ITimeSeriesOfflineSimulationProvider
{
     /// <summary>
     /// Consulted on every read through GetTimeSeriesOption with the series id, so each series can
     /// run in a different simulation mode.
     /// </summary>
     private readonly TimeSeriesOfflineSimulationProviderOptions offlineSimulationsOptions;

    /// <summary>
    /// The simulated clock shared by all reads; until SetSimulationTime is called it is the
    /// construction time in UTC, rounded to seconds.
    /// </summary>
    private DateTime simulationTime = RoundToSeconds(DateTime.UtcNow);

    public TimeSeriesOfflineSimulationProvider(TimeSeriesOfflineSimulationProviderOptions offlineSimulationsOptions)
    {
        this.offlineSimulationsOptions = offlineSimulationsOptions;
    }

    /// <summary>
    /// Sets the time of simulation.
    /// </summary>
    /// <param name="time">
    /// The UTC target time to set
    /// as the one currently simulated.
    /// </param>
    public void SetSimulationTime(DateTime time)
    {
        // Stored rounded like the initial value, so every later clamp and forecast lookup uses a
        // whole-second time.
        this.simulationTime = RoundToSeconds(time);
    }

    public async Task<DataSample<T>[]> GetDataSamplesUsingValidityAsync<T>(
        TimeSeriesBase<T> timeSeries,
        DateTime startTime,
        DateTime endTime,
        bool includePrevious,
        bool? isValid,
        TimeSeriesExtensionQueryFlags options,
        DateTime? snapshotTime)
    {
        var option = this.offlineSimulationsOptions.GetTimeSeriesOption(timeSeries.Id);

        var query = new IntervalTimeSeriesQuery(
            startTime,
            endTime)
        {
            IsValid = isValid,
            SnapshotTime = snapshotTime
        };

        // Values after the simulated time are not visible.
        if (option == TimeSeriesSimulationOption.GetValuesIndependentlyFromValidity || option == TimeSeriesSimulationOption.GetAlwaysSimulatedValues)
        {
            // The end is replaced, not compared, so in these two modes an endTime earlier than the
            // simulated time is widened up to it.
            query.EndTime = this.simulationTime;
        }

        if (!includePrevious)
        {
            // Without a previous value the interval result is returned as is, through the
            // asynchronous call.
            return (await timeSeries.GetDataSamplesAsync(query)).ToArray();
        }

        // This path uses the synchronous read, and its result is indexed and sized as an array
        // below.
        var dataSamples = timeSeries.GetDataSamples(query);

        // A sample lying exactly on the start time already serves as the previous value, so no
        // extra lookup is made.
        if (dataSamples.Length > 0 && dataSamples[0].Time == query.StartTime)
        {
            return dataSamples;
        }

        // Asks for one valid sample at the start time, ignoring the caller's isValid and snapshot
        // time.
        var previousQuery = new InstantTimeSeriesQuery(query.StartTime)
        {
            IsValid = true
        };

        var previous = await timeSeries.GetDataSampleAsync(previousQuery);

        if (previous == null)
        {
            return dataSamples;
        }

        // With three interval samples this builds an array of four, the previous sample at index 0
        // and the rest shifted by one.
        var result = new DataSample<T>[dataSamples.Length + 1];
        result[0] = previous;
        Array.Copy(dataSamples, 0, result, 1, dataSamples.Length);

        return result;
    }

    /// <summary>
    /// Extension with special treatment for offline simulation.
    /// </summary>
    /// <typeparam name="T">The time series type.</typeparam>
    /// <param name="timeSeries">A readonly timeSeries.</param>
    /// <param name="startTime">Start time.</param>
    /// <param name="endTime">End time.</param>
    /// <param name="includePrevious">Whether the previous value is included.</param>
    /// <param name="loadMultipleForecasts">Whether several forecasts are combined.</param>
    /// <param name="maximumLookupPeriod">Maximum period to look back for observations and forecasts.</param>
    /// <param name="isValid">isvalid.</param>
    /// <param name="options">options.</param>
    /// <param name="snapshotTime">snapshottime.</param>
    /// <returns>A task with the data samples collection.</returns>
    public async Task<DataSample<T>[]> GetBestDataSamplesUsingValidityAsync<T>(
        TimeSeriesBase<T> timeSeries,
        DateTime startTime,
        DateTime endTime,
        bool includePrevious,
        bool loadMultipleForecasts,
        TimeSpan maximumLookupPeriod,
        bool? isValid,
        TimeSeriesExtensionQueryFlags options,
        DateTime? snapshotTime)
    {
        var option = this.offlineSimulationsOptions.GetTimeSeriesOption(timeSeries.Id);

        // Always-simulated series are read only up to the simulated time, whatever endTime was
        // asked for.
        if (option == TimeSeriesSimulationOption.GetAlwaysSimulatedValues)
        {
            return await this.GetDataSamplesUsingValidityAsync(timeSeries, startTime, this.simulationTime, includePrevious, isValid, options, snapshotTime);
        }
        else if(option == TimeSeriesSimulationOption.GetValuesUsingAsyncMethod)
        {
            // This mode passes endTime through unchanged; clamping still depends on the option
            // check inside the called method.
            return await this.GetDataSamplesUsingValidityAsync(timeSeries, startTime, endTime, includePrevious, isValid, options, snapshotTime);
        }

        // Simply gets all the values just up to now, in case of TimeSeriesSimulationOption.GetValuesIndependentlyFromValidity

        var dataSamples = await this.GetDataSamplesUsingValidityAsync(timeSeries, startTime, this.simulationTime, includePrevious, isValid, options, snapshotTime);

        // Observations already reaching endTime need no forecast; for example, a last sample at
        // 18:00 with endTime 17:00 returns at once.
        if (dataSamples.Length > 0 && dataSamples.Last().Time >= endTime)
        {
            return dataSamples;
        }

        // For startTime 10:00 and a two-hour lookup period this gives 08:00, the oldest last
        // observation still extended by a forecast.
        var minimumTime = startTime - maximumLookupPeriod;

        if (dataSamples.Length > 0 && dataSamples.Last().Time >= minimumTime)
        {
            var forecastDataSamples = new List<DataSample<T>>();

            var result = dataSamples.ToList();

            // The forecast search window ends at the last observation and reaches back by the
            // lookup period.
            var lastObservedTime = dataSamples.Last().Time;

            var forecastsAbove = await timeSeries.GetForecastsAsync(new(lastObservedTime - maximumLookupPeriod, lastObservedTime));

            // There is a forecast time for the last observation.
            if (forecastsAbove.Any())
            {
                var query = new IntervalTimeSeriesQuery(
                    lastObservedTime,
                    endTime);

                AppendOptionsToQuery(query, isValid, options);

                // Uses the last forecast returned in that window, reading it from the last
                // observed time to endTime.
                var dataSampleForecastQuery = new TimeSeriesForecastDataIntervalQuery(forecastsAbove.Last().Time, query);

                // load the forecast
                var forecast = await timeSeries.GetForecastDataSamplesAsync(dataSampleForecastQuery).ConfigureAwait(false);


                if (forecast != null)
                {
                    forecastDataSamples.AddRange(ConvertToForecastDataSample(forecast));
                }
            }

            // Only forecast values strictly after the last observation are appended, so observed
            // and forecast samples never overlap in time.
            result.AddRange(
             forecastDataSamples.Where(d => d.Time > lastObservedTime));

            return result.ToArray();
      
        }

        // Otherwise the observations are too old or absent, and forecasts issued between startTime
        // and the simulated time are stitched together when allowed.
        if (loadMultipleForecasts)
        {
            var queryEndTime = endTime;

            var dataSampleForecasts = new List<DataSample<T>>();

            var forecasts = await timeSeries.GetForecastsAsync(new(startTime, this.simulationTime));

            // Where possible, reset the time of the forecast to just before the forecast startime, so we can get any backup values that may be valid
            foreach (var forecast in forecasts.OrderByDescending(d => d.Time))
            {
                var query = new TimeSeriesForecastDataIntervalQuery(
                  forecast.Time,
                new(startTime, endTime));

                var forecastDataSample = await timeSeries.GetForecastDataSamplesAsync(query);

                if (forecastDataSample.DataSamples.Any())
                {
                    // One second before this forecast's earliest sample becomes the new upper
                    // bound for older forecasts.
                    var firstObservationInDataSamples = forecastDataSample.DataSamples.Min(d => d.Time).AddSeconds(-1);

                    // Example: a newest forecast covering 12:00 to 18:00 is taken in full, the
                    // bound drops to 11:59:59, and the next older forecast only adds samples at or
                    // before that.
                    dataSampleForecasts.AddRange(forecastDataSample.DataSamples.Where(d => d.Time <= queryEndTime));

                    queryEndTime = firstObservationInDataSamples < queryEndTime ? firstObservationInDataSamples : queryEndTime;

                    // Once the bound falls before startTime the interval is covered and older
                    // forecasts are skipped.
                    if (queryEndTime < startTime)
                    {
                        break;
                    }
                }
            }

            if (dataSampleForecasts.Count == 0)
            {
                // With no usable forecast the observed samples, possibly empty, are returned
                // instead.
                dataSampleForecasts.AddRange(dataSamples);
            }

            return dataSampleForecasts.OrderBy(d => d.Time).ToArray();
        }
        else
        {
            // Stale observations without multiple-forecast loading yield an empty result rather
            // than outdated values.
            return Array.Empty<DataSample<T>>();
        }
    }

    public async Task<DataSample<T>[]> GetLastForecastDataSamplesUsingValidityAsync<T>(
        TimeSeriesBase<T> timeSeries, 
        DateTime startTime, 
        DateTime endTime, 
        DateTime forecastTime, 
        bool? isValid, 
        TimeSeriesExtensionQueryFlags options, 
        DateTime? snapshotTime)
    {
        var option = this.offlineSimulationsOptions.GetTimeSeriesOption(timeSeries.Id);

        if (option == TimeSeriesSimulationOption.GetAlwaysSimulatedValues)
        {
            // Always-simulated series never expose forecasts through this method.
            return Array.Empty<DataSample<T>>();
        }

        if (option == TimeSeriesSimulationOption.GetValuesIndependentlyFromValidity && forecastTime > this.simulationTime)
        {
            // The forecast time is capped at the simulated time so no forecast issued after it is
            // used.
            forecastTime = this.simulationTime;
        }

        var forecast = await timeSeries.GetForecastsAsync(new(startTime, forecastTime));

        if(!forecast.Any())
        {
            return Array.Empty<DataSample<T>>();
        }

        // takes into account start date and end date.

        var dataSample = new List<DataSample<T>>();

        var instantQuery = new InstantTimeSeriesQuery(
                forecastTime);

        AppendOptionsToQuery(instantQuery, isValid, options);
        instantQuery.SnapshotTime = snapshotTime;

        var data = await timeSeries.GetDataSampleAsync(instantQuery).ConfigureAwait(false);

        // The observed sample is kept only when it lies exactly on the forecast time and is not
        // missing.
        if (data != null && data.Time == forecastTime && data.IsNotMissing())
        {
            dataSample.Add(data);
        }

        // We have a forecast, so we will take the forecast between the start time, and the end time.

        var query = new IntervalTimeSeriesQuery(
                startTime,
                endTime);

        AppendOptionsToQuery(query, isValid, options);
        query.SnapshotTime = snapshotTime;

        // Reads the last forecast from the search between startTime and the forecast time over the
        // requested interval.
        var dataSampleForecastQuery = new TimeSeriesForecastDataIntervalQuery(forecast.Last().Time, query);

        // load the forecast
        var forecastresult = await timeSeries.GetForecastDataSamplesAsync(dataSampleForecastQuery).ConfigureAwait(false);


        if (forecastresult != null)
        {
            dataSample.AddRange(ConvertToForecastDataSample(forecastresult));
        }

        if (isValid.HasValue)
        {
            // The validity filter runs over the combined list, so the observed sample and forecast
            // samples are filtered alike and missing ones dropped.
            dataSample = dataSample.Where(d => d.IsNotMissing() && d.IsValid == isValid.Value).ToList();
        }

        return dataSample.ToArray();
    }

    #region AsyncMethods

    private static TQuery AppendOptionsToQuery<TQuery>(TQuery query, bool? isValid, TimeSeriesExtensionQueryFlags options)
        where TQuery : TimeSeriesQueryBase
    {
        // IsValid is always overwritten, including with null.
        query.IsValid = isValid;

        // Flags only switch inclusion on; an unset flag leaves the query's existing setting
        // untouched.
        if (options.HasFlag(TimeSeriesExtensionQueryFlags.IncludeRecordByStatus))
        {
            query.IncludeRecordByStatus = true;
        }

        if (options.HasFlag(TimeSeriesExtensionQueryFlags.IncludeTags))
        {
            query.IncludeTags = true;
        }

        return query;
    }

    private static ForecastDataSample<TValue>[] ConvertToForecastDataSample<TValue>(ForecastDataSamples<TValue> forecastResult)
    {
        // Drops missing samples and wraps each remaining one with the forecast it came from.
        return forecastResult.DataSamples.Where(ds => !ds.IsMissing).Select(ds => new ForecastDataSample<TValue>(forecastResult.Forecast, ds)).ToArray();
    }
    #endregion  
}
