/*
 * Copies the stored time-series samples of one simulation into another over the window of a
 * duplication context, one series at a time. DuplicateAsync opens repository managers and data
 * containers for Source and Target, so both must be set before it runs. Each series' window is
 * walked in chunks sized by GetStep. Every chunk copies observed samples, with a value stamped at
 * the chunk start placed in front, and it copies forecasts if the context asks for them. After the
 * walk, if no copied observed sample lies at or before the window start, the latest sample within
 * one step before the start is copied and stamped at the start.
 */
using FendaVia.Influx.OfflineSimulation.Sql;
using Microsoft.Extensions.Logging;
using FendaVia.Em2s;
using FendaVia.Em2s.Execution;
using FendaVia.Em2s.TimeSeries;
using FendaVia.Em2s.TimeSeries.ForecastData;
using FendaVia.Influx.Execution;

namespace FendaVia.Influx.OfflineSimulation;
using Simulation = FendaVia.Em2s.Execution.Simulation;

internal class InfluxSimulationDuplicationManager
{
    /// <summary>
    /// Chunk lengths for splitting the copy window: one hour for spatial field series, one day for
    /// scalar and 2D vector series.
    /// </summary>
    private static readonly TimeSpan SpatialStep = TimeSpan.FromHours(1);
    private static readonly TimeSpan ScalarStep = TimeSpan.FromDays(1);
    private readonly IOfflineTimeseriesRepositoryFactories offlineSimulationFactory;
    /// <summary>
    /// Passed to the factory only for the source managers; the target managers are always created
    /// with true.
    /// </summary>
    private readonly bool reInstantiate;

    public InfluxSimulationDuplicationManager(IOfflineTimeseriesRepositoryFactories offlineSimulationFactory, Simulation source, Simulation target, bool reInstantiate = true)
    {
        this.offlineSimulationFactory = offlineSimulationFactory;
        Source = source;
        Target = target;
        this.reInstantiate = reInstantiate;
    }

    public InfluxSimulationDuplicationManager(IOfflineTimeseriesRepositoryFactories offlineSimulationFactory)
    {
        this.offlineSimulationFactory = offlineSimulationFactory;
    }

    public Simulation Source { get; private set; }

    public Simulation Target { get; set; }

    public async Task DuplicateAsync<T>(InfluxSimulationDuplicationContext<T> context, TaskProgress progress, CancellationToken token)
    {
        // With no series, progress is ended at once and no manager or container is created.
        if (context.Series.Count == 0)
        {
            progress.ReportEnd();
            return;
        }
        var repositoryManager = offlineSimulationFactory.CreateTimeSeriesRepositoryManager(Source.Id, reInstantiate);
        var forecastRepositoryManager = offlineSimulationFactory.CreateTimeSeriesForecastRepositoryManager(Source.Id, reInstantiate);
        var dataContainerManager = offlineSimulationFactory.CreateDataContainerManager(Source.Id, reInstantiate);

        // Target managers are always created with true, whatever reInstantiate holds.
        var targetRepositoryManager = offlineSimulationFactory.CreateTimeSeriesRepositoryManager(Target.Id, true);
        var targetForecastRepositoryManager = offlineSimulationFactory.CreateTimeSeriesForecastRepositoryManager(Target.Id, true);
        var targetDataContainerManager = offlineSimulationFactory.CreateDataContainerManager(Target.Id, true);

        // Fails with NotSupportedException for an unsupported sample type before any manager is
        // used to read or write.
        var step = GetStep<T>();
        int counter = 0;
        // Each container is looked up by a name derived from its own simulation's Id, so the
        // source and target data stay separate.
        var dataContainer = await dataContainerManager.GetAsync(SimulationConfiguration.GetDataContainerName(Source.Id));
        var targetDataContainer = await targetDataContainerManager.GetAsync(SimulationConfiguration.GetDataContainerName(Target.Id));

        foreach (var serie in context.Series)
        {
            var sourceRepo = repositoryManager.GetRepository<T>(serie);
            var sourceForecastRepo = forecastRepositoryManager.GetRepository<T>(serie);

            var targetRepo = targetRepositoryManager.GetRepository<T>(serie);
            var targetForecastRepo = targetForecastRepositoryManager.GetRepository<T>(serie);

            // Cancellation is checked before each series, so series already copied stay saved in
            // the target when it throws.
            token.ThrowIfCancellationRequested();
            // The percentage is reported before the series is copied, so with 4 series it reports
            // 0, 25, 50 and 75, and ReportEnd marks completion.
            progress.ReportProgress(counter++ / (double)context.Series.Count * 100, string.Format(OfflineSimulationResource.AddTimeSeries, serie.Name));
            await CopySamplesAsync(context, step, dataContainer, targetDataContainer, serie, sourceRepo, sourceForecastRepo, targetRepo, targetForecastRepo);
        }
        progress.ReportEnd();
    }

    /// <summary>
    /// Walks [Start, End) in step-sized chunks and clips the last chunk to End; with a one hour
    /// step, Start 00:00 and End 02:30 give 00:00-01:00, 01:00-02:00 and 02:00-02:30. If Start is
    /// not before End, no chunk runs.
    /// </summary>
    private async Task CopySamplesAsync<T>(InfluxSimulationDuplicationContext<T> context, TimeSpan step, TimeSeriesDataContainer dataContainer, TimeSeriesDataContainer targetDataContainer, TimeSeriesBase<T> serie, ITimeSeriesRepository<T> sourceRepo, ITimeSeriesForecastDataRepository<T> sourceForecastRepo, ITimeSeriesRepository<T> targetRepo, ITimeSeriesForecastDataRepository<T> targetForecastRepo)
    {
        // The sentinel means no observed sample has been copied yet; each chunk that saves samples
        // can lower it to its earliest sample time.
        var firstSampleTime = DateTimeHelper.UtcMaxValueInSeconds;
        var stepTime = context.Start;
        while (stepTime < context.End)
        {
            var stepEndTime = stepTime.Add(step);
            if (stepEndTime >= context.End)
            {
                stepEndTime = context.End;
            }
            firstSampleTime = await CopyObservedSamplesAsync(dataContainer, targetDataContainer, serie, sourceRepo, targetRepo, firstSampleTime, stepTime, stepEndTime);
            if (context.CopyForecastDataSamples)
            {
                await CopyForecastSamplesAsync(dataContainer, targetDataContainer, serie, sourceForecastRepo, targetForecastRepo, stepTime, stepEndTime);
            }
            // The next chunk starts where this one ended, so the chunks touch without a gap.
            stepTime = stepEndTime;
        }

        // True when every copied sample is later than Start or nothing was copied, so the target
        // has no value at Start yet.
        if (firstSampleTime > context.Start)
        {
            await CopyInitialSamplesAsync(context, step, dataContainer, targetDataContainer, serie, sourceRepo, targetRepo);
        }
    }

    /// <summary>
    /// Returns the smaller of the incoming firstSampleTime and the earliest time among the samples
    /// saved from this chunk.
    /// </summary>
    private async Task<DateTime> CopyObservedSamplesAsync<T>(TimeSeriesDataContainer dataContainer, TimeSeriesDataContainer targetDataContainer, TimeSeriesBase<T> serie, ITimeSeriesRepository<T> sourceRepo, ITimeSeriesRepository<T> targetRepo, DateTime firstSampleTime, DateTime stepTime, DateTime stepEndTime)
    {
        var dataSamples = await GetObservedDataSamplesAsync(sourceRepo, dataContainer, serie, stepTime, stepEndTime);
        // Only one series is queried, so samples are saved only for exactly one non-empty result;
        // any other result count is skipped.
        if (dataSamples.Count == 1 && dataSamples[0].DataSamples.Count > 0)
        {
            var minDateTime = dataSamples[0].DataSamples.Min(e => e.Time);
            firstSampleTime = firstSampleTime > minDateTime ? minDateTime : firstSampleTime;
            await targetRepo.SaveDataSamplesAsync(targetDataContainer, dataSamples);
        }
        return firstSampleTime;
    }

    private async Task CopyInitialSamplesAsync<T>(InfluxSimulationDuplicationContext<T> context, TimeSpan step, TimeSeriesDataContainer dataContainer, TimeSeriesDataContainer targetDataContainer, TimeSeriesBase<T> serie, ITimeSeriesRepository<T> sourceRepo, ITimeSeriesRepository<T> targetRepo)
    {
        // replaceTime is true here, so the found sample is restamped to context.Start before
        // saving.
        var initialSamples = await GetLastDataSampleAsync(sourceRepo, dataContainer, serie, step, replaceTime: true, context);
        if (initialSamples.Count == 1 && initialSamples[0].DataSamples.Count > 0)
        {
            await targetRepo.SaveDataSamplesAsync(targetDataContainer, initialSamples);
        }
    }

    private async Task CopyForecastSamplesAsync<T>(TimeSeriesDataContainer dataContainer, TimeSeriesDataContainer targetDataContainer, TimeSeriesBase<T> serie, ITimeSeriesForecastDataRepository<T> sourceForecastRepo, ITimeSeriesForecastDataRepository<T> targetForecastRepo, DateTime stepTime, DateTime stepEndTime)
    {
        var forecasts = await GetForecastAsync(sourceForecastRepo, dataContainer, serie, stepTime, stepEndTime);
        // Forecasts are first listed for the chunk, and then the samples of each listed forecast
        // are fetched and saved one forecast at a time.
        if (forecasts.Count == 1 && forecasts[0].Forecasts.Count > 0)
        {
            foreach (var forecast in forecasts[0].Forecasts)
            {
                var dataSamples = await GetForecastDataSampleAsync(sourceForecastRepo, dataContainer, serie, forecast.Time, stepTime, stepEndTime);
                // A result is saved only when it is a single entry that carries a forecast.
                if (dataSamples.Count == 1 && dataSamples[0].Forecast is not null)
                {
                    await targetForecastRepo.SaveDataSamplesAsync(targetDataContainer, dataSamples);
                }
            }
        }
    }

    private async Task<IReadOnlyList<TimeSeriesDataSamples<T>>> GetObservedDataSamplesAsync<T>(ITimeSeriesRepository<T> timeSeriesRepository, TimeSeriesDataContainer dataContainer, TimeSeriesBase serie, DateTime startTime, DateTime endTime)
    {
        var queryTimeSeries = new List<ITimeSeries<T>>() { serie as ITimeSeries<T> };
        // IsMissing is set to false on the interval query, as it also is on the instant query in
        // PrependLastDataSampleToSeriesAsync.
        var query = new IntervalTimeSeriesQuery(startTime, endTime) { IsMissing = false };
        // Each returned series result is passed through PrependLastDataSampleToSeriesAsync; the
        // tasks are waited on one by one and their results are collected in order.
        return (await timeSeriesRepository.GetDataSamplesAsync(dataContainer, queryTimeSeries, query)).Select(async t => await PrependLastDataSampleToSeriesAsync(t, timeSeriesRepository, dataContainer, startTime)).Select(t => t.Result).ToList();
    }

    /// <summary>
    /// Search last data sample before start time and add it to the returned datasample if found
    /// </summary>
    private async Task<TimeSeriesDataSamples<T>> PrependLastDataSampleToSeriesAsync<T>(TimeSeriesDataSamples<T> timeSeriesDataSample, ITimeSeriesRepository<T> timeSeriesRepository, TimeSeriesDataContainer dataContainer, DateTime startTime)
    {
        var queryTimeSeries = new List<ITimeSeries<T>>() { timeSeriesDataSample.TimeSeries };

        var dataSamples = timeSeriesDataSample.DataSamples;
        // Also covers an empty chunk, which falls through to the instant query so that a value at
        // startTime can still be produced.
        if (dataSamples.Any() && dataSamples.First().Time == startTime)  //Nothing to prepend
        {
            return timeSeriesDataSample;
        }

        var query = new InstantTimeSeriesQuery(startTime) { IsMissing = false };
        // Takes the first sample of the first result of an instant query at startTime; with no
        // result, nothing is prepended.
        var previousSamples = (await timeSeriesRepository.GetDataSamplesAsync(dataContainer, queryTimeSeries, query).ConfigureAwait(false)).FirstOrDefault();
        var previousSample = previousSamples?.DataSamples.FirstOrDefault();

        if (previousSample is not null)
        {
            // For a chunk starting 01:00 with samples at 01:20 and 01:40, a found sample with
            // value v gives the list v@01:00, 01:20, 01:40.
            var newList = new List<DataSample<T>>() { previousSample.DuplicateWithTime(startTime) }; //Duplicate with start time
            newList.AddRange(timeSeriesDataSample.DataSamples);
            // A new TimeSeriesDataSamples is built around the extended list instead of changing
            // the one passed in.
            timeSeriesDataSample = new TimeSeriesDataSamples<T>(timeSeriesDataSample.TimeSeries, newList);
        }

        return timeSeriesDataSample;
    }

    private async Task<IReadOnlyList<TimeSeriesForecastDataSamples<T>>> GetForecastDataSampleAsync<T>(
        ITimeSeriesForecastDataRepository<T> forecastRepository,
        TimeSeriesDataContainer dataContainer,
        TimeSeriesBase serie,
        DateTime forecastTime,
        DateTime startTime,
        DateTime endTime)
    {
        var queryTimeSeries = new List<ITimeSeries<T>>() { serie as ITimeSeries<T> };
        // Limits the samples to those of the forecast issued at forecastTime that fall within the
        // chunk.
        var query = new TimeSeriesForecastDataIntervalQuery(forecastTime, startTime, endTime);
        return await forecastRepository.GetDataSamplesAsync(dataContainer, queryTimeSeries.AsReadOnly(), query);
    }

    private async Task<IReadOnlyList<TimeSeriesForecasts>> GetForecastAsync<T>(
        ITimeSeriesForecastDataRepository<T> forecastRepository,
        TimeSeriesDataContainer dataContainer,
        TimeSeriesBase serie,
        DateTime startTime,
        DateTime endTime)
    {
        var queryTimeSeries = new List<ITimeSeries<T>>() { serie as ITimeSeries<T> };
        var query = new ForecastIntervalQuery(startTime, endTime);
        return await forecastRepository.GetForecastsAsync(dataContainer, queryTimeSeries.AsReadOnly(), query);
    }

    /// <summary>
    /// Both spatial field types use the hourly step, and double and Vector2D use the daily step;
    /// any other type throws.
    /// </summary>
    private TimeSpan GetStep<T>()
    {
        var step = TimeSpan.Zero;
        if (typeof(T) == typeof(SpatialField))
        {
            step = SpatialStep;
        }
        else if (typeof(T) == typeof(SpatialField<Vector2D>))
        {
            step = SpatialStep;
        }
        else if (typeof(T) == typeof(double))
        {
            step = ScalarStep;
        }
        else if (typeof(T) == typeof(Vector2D))
        {
            step = ScalarStep;
        }
        else
        {
            throw new NotSupportedException(string.Format(OfflineSimulationResource.TypeNotSupported, typeof(T).Name));
        }

        return step;
    }

    /// <summary>
    /// Returns an empty list if the step before context.Start has no sample, otherwise a single
    /// entry holding only the latest sample found.
    /// </summary>
    private async Task<IReadOnlyList<TimeSeriesDataSamples<T>>> GetLastDataSampleAsync<T>(ITimeSeriesRepository<T> repository, TimeSeriesDataContainer dataContainer, TimeSeriesBase<T> serie, TimeSpan step, bool replaceTime, InfluxSimulationDuplicationContext<T> context)
    {
        var result = new List<TimeSeriesDataSamples<T>>();
        var queryTimeSeries = new List<ITimeSeries<T>>();
        queryTimeSeries.Add(serie);
        // Looks back exactly one step from context.Start; with a daily step and Start at midnight,
        // only samples from the previous 24 hours are found, and older ones are not.
        var query = new IntervalTimeSeriesQuery(context.Start.AddSeconds(-step.TotalSeconds), context.Start);
        var datasamples = await repository.GetDataSamplesAsync(dataContainer, queryTimeSeries.AsReadOnlyList(), query);
        if (datasamples.Count == 1 && datasamples[0].DataSamples.Count > 0)
        {
            // The repository order is not relied upon: the samples are sorted by time to pick the
            // latest one.
            var lastDataSample = datasamples[0].DataSamples.OrderByDescending(e => e.Time).FirstOrDefault();
            if (replaceTime)
            {
                lastDataSample = lastDataSample.DuplicateWithTime(context.Start);
            }
            var dataSample = new TimeSeriesDataSamples<T>(serie, new List<DataSample<T>>() { lastDataSample! });
            result.Add(dataSample);
        }

        return result;
    }
}
