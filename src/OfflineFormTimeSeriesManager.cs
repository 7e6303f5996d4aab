/*
 * Reads and writes form-edited time-series samples inside an offline simulation, and every storage
 * call is scoped by the simulation id read from InfluxAsyncQueryOptions.SimulationId. The read
 * path collects the sample just before the start, then the observed samples up to a reference
 * time, then forecast samples when an end time is given and a forecast exists at that time, and
 * hands all of them to FormTimeSeriesManagerHelper to merge. The write path first requires a
 * simulation id and opens a configuration repository. It then resolves each requested series from
 * its edit form and converts the form data into observed and forecast samples. Unless the context
 * asks for most recent values, it clears existing data in the form's window before saving. The
 * configuration repository is disposed in a finally block, even when a series cannot be found.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace FendaVia.Influx.OfflineSimulation;

using Em2s.Configuration;
using Em2s.Execution;
using Em2s.Metadata;
using Em2s.TimeSeries;
using Em2s.TimeSeries.ForecastData;
using Em2s.TimeSeries.Sql;
using Influx;
using Influx.Execution;
using Influx.OfflineSimulation.TimeSeriesRepository;
using Client;

/// <summary>
/// Holds no per-call state beyond its injected collaborators. The simulation id is read from
/// InfluxAsyncQueryOptions at each call rather than stored, so its value at call time decides which
/// simulation is read or changed.
/// </summary>
public sealed class OfflineFormTimeSeriesManager : IOfflineFormTimeSeriesManager
{
    private readonly IOfflineSimulationRepository                offlineSimulationRepository;
    /// <summary>
    /// Supplies two forecast SQL repositories: the double one is used for ScalarTimeSeries and the
    /// binary one for ScalarTablePatternTimeSeries.
    /// </summary>
    private readonly IInfluxForecastsSqlRepositoryFactory        forecastsSqlRepositoryFactory;
    private readonly IOfflineTimeSeriesManager                   offlineTimeSeriesManager;
    private readonly IOfflineTimeSeriesForecastDataManager       offlineForecastDataManager;
    /// <summary>
    /// Source of the default data container, used only when the current simulation has no container
    /// of its own.
    /// </summary>
    private readonly ITimeSeriesDataContainerManager             timeSeriesDataContainerManager;
    /// <summary>
    /// Builds a data container manager per simulation id, used to look up the container named for
    /// that simulation.
    /// </summary>
    private readonly IOfflineTimeseriesRepositoryFactories       offlineSimulationFactory;
    private readonly IExecutionRepositoriesFactory               executionRepositoriesFactory;
    /// <summary>
    /// Passed to quantity loading, which runs before any form series is resolved.
    /// </summary>
    private readonly IModelMetadata                              modelMetadata;

    [ExcludeFromCodeCoverage] // Used only by IoC
    public OfflineFormTimeSeriesManager(IOfflineSimulationRepository                offlineSimulationRepository,
                                        IInfluxForecastsSqlRepositoryFactory        forecastsSqlRepositoryFactory,
                                        IOfflineTimeSeriesManager                   offlineTimeSeriesManager,
                                        IOfflineTimeSeriesForecastDataManager       offlineForecastDataManager,
                                        ITimeSeriesDataContainerManager             timeSeriesDataContainerManager,
                                        IOfflineTimeseriesRepositoryFactories       offlineSimulationFactory,
                                        IExecutionRepositoriesFactory               executionRepositoriesFactory,
                                        IModelMetadata                              modelMetadata)
    {
        this.offlineSimulationRepository        = offlineSimulationRepository;
        this.forecastsSqlRepositoryFactory      = forecastsSqlRepositoryFactory;
        this.offlineTimeSeriesManager           = offlineTimeSeriesManager;
        this.offlineForecastDataManager         = offlineForecastDataManager;
        this.timeSeriesDataContainerManager     = timeSeriesDataContainerManager;
        this.offlineSimulationFactory           = offlineSimulationFactory;
        this.executionRepositoriesFactory       = executionRepositoriesFactory;
        this.modelMetadata                      = modelMetadata;
    }

/// <inheritdoc />
    public async Task<IReadOnlyList<DataSamplesWithColumnId<T>>> GetObservedAndForecastDataSamplesWithColumnIdAsync<T>(TimeSeriesBase<T> timeSeriesBase,
                                                                                                                       TimeContext        timeContext,
                                                                                                                       DateTime           startTime,
                                                                                                                       DateTime?          endTime           = default,
                                                                                                                       CancellationToken  cancellationToken = default)
    {
        // Counter captured by the getNextCounter closure. The post-increment means the first
        // column id handed out is 0.
        int idCounter = 0;
        // Only one series is requested, so the returned list always holds exactly one entry, and
        // its ColumnId is 0.
        List<DataSamplesWithColumnId<T>> dataSamplesWithColumnIds =
        [
            await CreateObservedAndForecastDataSamplesWithColumnIdFromAsync(timeSeriesBase,
                                                                            timeContext,
                                                                            getNextCounter: () => idCounter++,
                                                                            startTime,
                                                                            endTime,
                                                                            cancellationToken)
        ];

        return dataSamplesWithColumnIds;
    }

    /// <inheritdoc />
    public async Task UpdateTimeSeriesAsync(FormItemsTimeContextRequest formTimeContext, IReadOnlyList<FormTimeSeriesRequest> formTimeSeriesList,
                                            CancellationToken cancellationToken = default)
    {
        _ = Em2s.ValidationHelper.IsNotNull(formTimeSeriesList);

        // Must run before anything else, because later calls read SimulationId with the
        // null-forgiving operator and .Value. That read throws when the id is missing.
        CheckSimulationContext();

        // The result may be null, hence the null-conditional Dispose in finally. One repository
        // instance serves every series in the request.
        IConfigurationRepository? configurationRepository = OfflineSimulationConfigurationHelper.CreateConfigurationRepository(offlineSimulationRepository, executionRepositoriesFactory);

        try
        {
            // Quantities are loaded once per request, before any edit form or series is resolved.
            OfflineSimulationConfigurationHelper.LoadQuantities(configurationRepository, modelMetadata);

            // Series are processed one at a time in list order. If a later one throws, samples
            // already saved for earlier series are not rolled back here.
            foreach (var formTimeSeries in formTimeSeriesList)
            {
                TimeSeriesBase? timeSeries = GetTimeSeries(configurationRepository, formTimeSeries.EditFormId, formTimeSeries.TimeSeriesId);
                // A series missing from its form stops the whole request, with the offending id in
                // the message.
                if (timeSeries == null)
                {
                    throw new InvalidOperationException($"Cannot get TimeSeries with id : {formTimeSeries.TimeSeriesId}");
                }

                await SaveAndDeleteDataSamplesFromTimeSeriesAndFormDataAsync(timeSeries, formTimeSeries.Data, formTimeContext, cancellationToken);
            }
        }
        finally
        {
            configurationRepository?.Dispose();
        }
    }

    /// <summary>
    /// When endTime is given it also becomes the reference time. Observed samples then run up to
    /// endTime, and forecasts are looked up as issued at that same instant. Without endTime,
    /// observed samples run up to the context's query time and no forecast is read.
    /// </summary>
    private async Task<IReadOnlyList<DataSample<T>>> GetObservedAndForecastDataSamplesAsync<T>(TimeSeriesBase<T> timeSeriesBase,
                                                                                               TimeContext        timeContext,
                                                                                               DateTime           startTime,
                                                                                               DateTime?          endTime           = default,
                                                                                               CancellationToken  cancellationToken = default)
    {
        // Example: with endTime null and QueryTime 08:00, observed samples are read from startTime
        // to 08:00 and the forecast branch is skipped.
        DateTime timeOfReference = endTime ?? timeContext.QueryTime;

        ForecastDataSamples<T>? forecastDataSamples = null;

        List<DataSample<T>> observedDataSamples = [];

        // Instant query at startTime minus one second, e.g. 09:59:59 for a 10:00 start, giving the
        // sample in effect just before the window. When a sample exists, it is added first, so it
        // precedes the interval samples in the list.
        var previousDataSample = await offlineTimeSeriesManager.GetDataSampleAsync(        timeSeriesBase,
                                                                                    new InstantTimeSeriesQuery(startTime.AddSeconds(-1)),
                                                                                    InfluxAsyncQueryOptions.SimulationId!.Value,
                                                                                    cancellationToken: cancellationToken);
        if (previousDataSample != null)
        {
            observedDataSamples.Add(previousDataSample);
        }

        observedDataSamples.AddRange(await offlineTimeSeriesManager.GetDataSamplesAsync( timeSeriesBase,
                                                                                         new IntervalTimeSeriesQuery(startTime, timeOfReference),
                                                                                         InfluxAsyncQueryOptions.SimulationId!.Value,
                                                                                         cancellationToken: cancellationToken));

        // Forecasts are only considered for a bounded request. With no endTime, the helper
        // receives observed samples and a null forecast set.
        if (endTime != null)
        {
            var forecasts = await offlineForecastDataManager.GetForecastsAsync( timeSeriesBase,
                                                                                new ForecastIntervalQuery(timeOfReference, timeOfReference),
                                                                                InfluxAsyncQueryOptions.SimulationId!.Value,
                                                                                cancellationToken);
            // The forecast data query runs only when at least one forecast exists at the reference
            // time. Otherwise forecastDataSamples stays null.
            if (forecasts.Count > 0)
            {
                forecastDataSamples = await offlineForecastDataManager.GetDataSamplesAsync( timeSeriesBase,
                                                                                            new TimeSeriesForecastDataIntervalQuery(
                                                                                                timeOfReference: timeOfReference,
                                                                                                dataQuery      : new IntervalTimeSeriesQuery(timeOfReference, endTime.Value)),

                                                                                            InfluxAsyncQueryOptions.SimulationId!.Value,
                                                                                            cancellationToken);
            }
        }

        // Merging is delegated to the helper, which receives both sample sets and the reference
        // time. The forecast set may still be null at this point.
        return FormTimeSeriesManagerHelper.AggregateDataSamplesFromObservedAndForecastDataSamples(observedDataSamples, forecastDataSamples, timeOfReference);
    }

    /// <summary>
    /// Wraps one series' samples with the next column id. Object initializers run in order, so the
    /// id is taken before the samples are fetched.
    /// </summary>
    private async Task<DataSamplesWithColumnId<T>> CreateObservedAndForecastDataSamplesWithColumnIdFromAsync<T>(TimeSeriesBase<T>  timeSeriesBase,
                                                                                                                TimeContext         timeContext,
                                                                                                                Func<int>           getNextCounter,
                                                                                                                DateTime            startTime,
                                                                                                                DateTime?           endTime           = default,
                                                                                                                CancellationToken   cancellationToken = default)
    {
        DataSamplesWithColumnId<T> dataSamplesWithColumnId = new()
                                                     {
                                                         ColumnId    = getNextCounter.Invoke(),
                                                         DataSamples = await GetObservedAndForecastDataSamplesAsync( timeSeriesBase,
                                                                                                                     timeContext,
                                                                                                                     startTime,
                                                                                                                     endTime,
                                                                                                                     cancellationToken)
                                                     };

        return dataSamplesWithColumnId;
    }

    /// <summary>
    /// Builds deletion criteria holding a single series entry for the startTime to endTime range,
    /// uses default deletion options, and returns the manager's task without awaiting it.
    /// </summary>
    private Task DeleteObservedDataSamplesAsync<T>(TimeSeriesBase<T> timeSeriesBase,
                                                   DateTime          startTime,
                                                   DateTime          endTime,
                                                   CancellationToken cancellationToken = default)
    {
        var deletionCriteria = new TimeSeriesDataSamplesDeletionCriteria
        {
            TimeSeries = { new TimeSeriesDataSamplesDeletion(timeSeriesBase,
                                                             criteria: new DataSamplesDeletionCriteria(startTime, endTime)) }
        };
        return offlineTimeSeriesManager.DeleteDataSamplesAsync<T>(deletionCriteria,
                                                               options              : new TimeSeriesDataSamplesDeletionOptions(),
                                                               InfluxAsyncQueryOptions.SimulationId!.Value,
                                                               cancellationToken);
    }

    /// <summary>
    /// Guards every path that later dereferences SimulationId with .Value, turning a missing id
    /// into a clear error message.
    /// </summary>
    private static void CheckSimulationContext()
    {
        if (InfluxAsyncQueryOptions.SimulationId == null)
        {
            throw new InvalidOperationException($"Cannot retrieve current simulation id from {nameof(InfluxAsyncQueryOptions)}");
        }
    }

    /// <summary>
    /// Deletes this series' forecasts that match deletionTime, using the Deletion query type. The
    /// delete is limited to the container list from GetCurrentDataContainerIdAsync, and that lookup
    /// finishes before the delete call starts.
    /// </summary>
    private async Task DeleteForecastDataSamplesAsync<T>(
        IInfluxForecastsSqlRepository specializedForecastsSqlRepository,
        TimeSeriesBase<T>             timeSeriesBase,
        DateTime                      deletionTime,
        CancellationToken             cancellationToken = default) =>
        await specializedForecastsSqlRepository.DeleteForecastsAsync(new ForecastDeletionCriteria { DeletionTime          = deletionTime,
                                                                                                    DeletionTimeQueryType = ForecastDeletionTimeQueryType.Deletion },
                                                                     timeSeriesBase,
                                                                     (await GetCurrentDataContainerIdAsync(cancellationToken).ConfigureAwait(false)),
                                                                     cancellationToken).ConfigureAwait(false);

    /// <summary>
    /// Returns an already completed task because the conversion is synchronous. A null series
    /// yields a null result instead of an exception.
    /// </summary>
    private Task<TimeSeriesObservedAndForecastDataSamples<double>?> GetDoubleTimeSeriesDataSamplesFromFormDataAsync(ScalarTimeSeries? scalarTimeSeries, IEnumerable<FormDataResponse> formDataList, FormItemsTimeContextRequest formTimeContext)
    {
        if (scalarTimeSeries == null)
        {
            return Task.FromResult<TimeSeriesObservedAndForecastDataSamples<double>?>(null);
        }

        var serializedDataSamples = FormTimeSeriesManagerHelper.CreateDoubleTimeSeriesObservedAndForecastDataSamples(scalarTimeSeries, formDataList, formTimeContext);

        return Task.FromResult<TimeSeriesObservedAndForecastDataSamples<double>?>(serializedDataSamples);
    }

    /// <summary>
    /// Table-valued counterpart of the double conversion, producing TableField samples with the
    /// same null handling.
    /// </summary>
    private Task<TimeSeriesObservedAndForecastDataSamples<TableField>?> GetTableTimeSeriesDataSamplesFromFormDataAsync(
        ScalarTablePatternTimeSeries? tablePatternTimeSeries,
        IEnumerable<FormDataResponse> formDataList,
        FormItemsTimeContextRequest   formTimeContext)
    {
        if (tablePatternTimeSeries == null)
        {
            return Task.FromResult<TimeSeriesObservedAndForecastDataSamples<TableField>?>(null);
        }

        var serializedDataSamples = FormTimeSeriesManagerHelper.CreateTableValueTimeSeriesObservedAndForecastDataSamples(tablePatternTimeSeries, formDataList, formTimeContext);

        return Task.FromResult<TimeSeriesObservedAndForecastDataSamples<TableField>?>(serializedDataSamples);
    }

    private async Task SaveAndDeleteDataSamplesAsync<T>(
        TimeSeriesObservedAndForecastDataSamples<T>   timeSeriesObservedAndForecastDataSamples,
        IInfluxForecastsSqlRepository                 forecastsSqlRepository,
        FormItemsTimeContextRequest                   formTimeContext,
        CancellationToken                             cancellationToken)
    {
        // Existing data is cleared only when UseMostRecentValues is exactly false. In that case,
        // observed samples in the form's start-to-end window and forecasts at its query time are
        // deleted before the saves below. EndTime must have a value here, because it is read with
        // .Value.
        if (formTimeContext.TimeContext.UseMostRecentValues == false)
        {
            await DeleteObservedDataSamplesAsync(timeSeriesObservedAndForecastDataSamples.TimeSeries, formTimeContext.StartTime.TruncateMillisecond(), formTimeContext.EndTime!.Value.TruncateMillisecond(), cancellationToken);
            await DeleteForecastDataSamplesAsync(forecastsSqlRepository, timeSeriesObservedAndForecastDataSamples.TimeSeries, formTimeContext.TimeContext.QueryTime, cancellationToken);
        }

        // A null or empty observed list skips the save, since ?.Count > 0 is false for null.
        if (timeSeriesObservedAndForecastDataSamples.ObservedDataSamples?.Count > 0)
        {
            await offlineTimeSeriesManager.SaveDataSamplesAsync(timeSeriesObservedAndForecastDataSamples.TimeSeries,
                                                                timeSeriesObservedAndForecastDataSamples.ObservedDataSamples, // data
                                                                InfluxAsyncQueryOptions.SimulationId!.Value,
                                                                cancellationToken);
        }
        // Forecast samples are saved through the SaveDataSamplesAsync overload chosen by their
        // argument type. A null forecast set, or one with no samples, is skipped.
        if (timeSeriesObservedAndForecastDataSamples.ForecastDataSamples?.DataSamples.Count > 0)
        {
            await offlineTimeSeriesManager.SaveDataSamplesAsync(timeSeriesObservedAndForecastDataSamples.TimeSeries,
                                                                timeSeriesObservedAndForecastDataSamples.ForecastDataSamples, // data
                                                                InfluxAsyncQueryOptions.SimulationId!.Value,
                                                                cancellationToken);
        }
    }

    /// <summary>
    /// Dispatches on the runtime type of the series. ScalarTimeSeries uses double samples with the
    /// double forecast repository, and ScalarTablePatternTimeSeries uses TableField samples with
    /// the binary one. For any other type neither branch runs, so nothing is deleted or saved.
    /// </summary>
    private async Task SaveAndDeleteDataSamplesFromTimeSeriesAndFormDataAsync(
        TimeSeriesBase              timeSeriesBase,
        IEnumerable<FormDataResponse>   formDataList,
        FormItemsTimeContextRequest     formTimeContext,
        CancellationToken               cancellationToken = default)
    {
        if (timeSeriesBase is ScalarTimeSeries scalarTimeSeries)
        {
            var serializedDataSamples = await GetDoubleTimeSeriesDataSamplesFromFormDataAsync(scalarTimeSeries, formDataList, formTimeContext);
            // The null-forgiving operator holds here: the converter returns null only for a null
            // series, and the pattern match guarantees a non-null one.
            await SaveAndDeleteDataSamplesAsync(serializedDataSamples!, forecastsSqlRepositoryFactory.DoubleForecastsSqlRepository, formTimeContext, cancellationToken);
        }
        else if (timeSeriesBase is ScalarTablePatternTimeSeries tablePatternTimeSeries)
        {
            var serializedDataSamples = await GetTableTimeSeriesDataSamplesFromFormDataAsync(tablePatternTimeSeries, formDataList, formTimeContext);
            // Same save-and-delete flow as the scalar branch, but forecast deletion goes through
            // the binary repository.
            await SaveAndDeleteDataSamplesAsync(serializedDataSamples!, forecastsSqlRepositoryFactory.BinaryForecastsSqlRepository, formTimeContext, cancellationToken);
        }
    }

    /// <summary>
    /// Returns a one-element list holding either the container named for the current simulation or,
    /// when that lookup finds none, the default container. If neither exists, the update fails with
    /// an InvalidOperationException.
    /// </summary>
    private async Task<IReadOnlyList<int>> GetCurrentDataContainerIdAsync(CancellationToken cancellationToken = default)
    {
        var container = await GetContainerAsync(InfluxAsyncQueryOptions.SimulationId!.Value);
        List<int> dataContainerIds = [];
        if (container == null)
        {
            var defaultDataContainer = await  timeSeriesDataContainerManager.GetDefaultAsync(cancellationToken).ConfigureAwait(false);
            if (defaultDataContainer == null)
            {
                throw new InvalidOperationException("No DataContainer exists");
            }

            dataContainerIds.Add(defaultDataContainer.Id);
        }
        else
        {
            dataContainerIds.Add(container.Id);
        }
        return dataContainerIds;
    }

    /// <summary>
    /// Each call creates a fresh container manager for the given simulation id. It looks up the
    /// container by the name that SimulationConfiguration derives from that id.
    /// </summary>
    private Task<TimeSeriesDataContainer?> GetContainerAsync(int simulationId) =>
        offlineSimulationFactory.CreateDataContainerManager(simulationId).GetAsync(SimulationConfiguration.GetDataContainerName(simulationId));

    /// <summary>
    /// Loads the edit form by id and resolves its entity references from the same repository before
    /// its scalar series are enumerated.
    /// </summary>
    private TimeSeriesBase? GetTimeSeries(IConfigurationRepository configurationRepository, Guid editFormId, Guid timeSeriesId)
    {
        DataEditForm form = configurationRepository.Get<DataEditForm>(editFormId);
        form.LoadEntityReferencesFromRepository(configurationRepository);

        // The first series whose id matches is returned. No match gives null, which
        // UpdateTimeSeriesAsync turns into an exception.
        return form.GetScalarTimeSeries().FirstOrDefault(ts => ts.Id == timeSeriesId);
    }
}
