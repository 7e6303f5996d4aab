/*
 * Builds, for the current offline simulation, the responses that show data-edit forms with their
 * items, parameters and sample columns, and passes saves on to the form time-series manager. A
 * read loads the configuration repository and quantities, then handles each requested form in its
 * own concurrent task. Within a form, groups and items are walked in order; each time series of an
 * item becomes a parameter with its impacted series and its observed and forecast columns. A
 * per-call set of series ids, shared by all form tasks, makes a series already turned into a
 * parameter be skipped wherever it shows up again. The simulation id in InfluxAsyncQueryOptions
 * must be set before reading.
 */
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using FendaVia.Em2s;
using FendaVia.Em2s.Configuration;
using FendaVia.Em2s.Execution;
using FendaVia.Em2s.Metadata;
using FendaVia.Em2s.TimeSeries;
using FendaVia.Influx.Client;
using FendaVia.Influx.Execution;
using FendaVia.Influx.OfflineSimulation.TimeSeriesRepository;

namespace FendaVia.Influx.OfflineSimulation;

[method: ExcludeFromCodeCoverage]
public class OfflineDataEditTimeSeriesManager(
    IOfflineSimulationRepository offlineSimulationRepository,
    IOfflineFormTimeSeriesManager offlineFormTimeSeriesManager,
    IExecutionRepositoriesFactory executionRepositoriesFactory,
    IOfflineTimeSeriesManager offlineTimeSeriesManager,
    IModelMetadata modelMetadata)
    : IOfflineDataEditTimeSeriesManager
{
    /// <summary>
    /// Ids of time series already emitted as parameters during the current read; a ConcurrentBag
    /// because form tasks add to it in parallel. It is replaced with an empty bag at the start of
    /// every read.
    /// </summary>
    private ConcurrentBag<Guid> processedTimeSeriesGuids = [];

    public async Task<IReadOnlyList<FormDetailsResponse>> GetTimeSeriesFromFormsAsync(
        IEnumerable<Guid> formIds,
        TimeContext timeContext,
        DateTime startTime,
        DateTime? endTime = null,
        CancellationToken cancellationToken = default)
    {
        // The simulation id is checked before any work, because parameter building later reads its
        // value for instant queries.
        if (!InfluxAsyncQueryOptions.SimulationId.HasValue)
        {
            throw new InvalidOperationException(
                "Cannot retrieve current simulation id from InfluxAsyncQueryOptions");
        }

        var formDetailsResponses = new List<FormDetailsResponse>();
        // Starting with an empty set keeps ids from an earlier read from hiding series in this
        // one.
        processedTimeSeriesGuids = [];

        // The repository is disposed when the method returns, which is after Task.WhenAll has
        // awaited every form task that reads from it.
        using var repo =
            OfflineSimulationConfigurationHelper.CreateConfigurationRepository(offlineSimulationRepository,
                executionRepositoriesFactory);

        OfflineSimulationConfigurationHelper.LoadQuantities(repo, modelMetadata);

        // All form tasks share the repository, the response list and the processed-id set.
        // Responses are appended as tasks finish, so their order need not match formIds.
        await Task.WhenAll(formIds.Select(async formId =>
            {
                var dataEditForm = repo.Get<DataEditForm>(formId);
                // An id with no matching form is skipped without error.
                if (dataEditForm is null)
                {
                    return;
                }

                // References are resolved before the groups and items of the form are read below.
                dataEditForm.LoadEntityReferencesFromRepository(repo);

                var formDetailsResponse = new FormDetailsResponse
                {
                    FormId = formId,
                    Name = dataEditForm.Name
                };

                var formItemsResponse = await BuildResponseAsync(timeContext, startTime, endTime, dataEditForm,
                    cancellationToken);

                formDetailsResponse.Items = formItemsResponse;
                formDetailsResponse.IsTypeColumnHidden = dataEditForm.IsTypeColumnHidden;

                // A form whose items all ended up without parameters is left out of the result.
                // The lock is needed because List is not safe for concurrent adds.
                if (formItemsResponse.Count > 0)
                {
                    lock (formDetailsResponses)
                    {
                        formDetailsResponses.Add(formDetailsResponse);
                    }
                }
            }))
            .ConfigureAwait(false);

        return formDetailsResponses;
    }

    public Task SaveTimeSeriesAsync(FormItemsTimeContextRequest timeContext,
        IEnumerable<FormTimeSeriesRequest> formTimeSeriesList,
        CancellationToken cancellationToken = default)
    {
        // The requests are materialized into a list once and handed over unchanged.
        return offlineFormTimeSeriesManager.UpdateTimeSeriesAsync(timeContext, formTimeSeriesList.ToList(),
            cancellationToken);
    }

    private static List<FormDoubleDataSampleResponse> CreateFormDoubleDataSampleResponses(
        DataSamplesWithColumnId<double> dataSamplesWithColumnId, Quantity quantity)
    {
        // Missing samples are dropped; each remaining one is converted to the quantity's display
        // unit, formatted and wrapped.
        return dataSamplesWithColumnId.DataSamples.Where(d => d.IsNotMissing()).Select(dataSample => quantity.ConvertAndFormatToDisplayUnit(dataSample))
            .Select(formattedDataSample => new FormDoubleDataSampleResponse(formattedDataSample)).ToList();
    }

    private static IReadOnlyList<FormTableDataSampleResponse> CreateFormTableDataSampleResponses(
        DataSample<TableField> dataSample, Quantity quantity)
    {
        // Each table row gives a value from column 0 and a time span from column 1. Rows with a
        // null value, or whose formatted result is null, are skipped. The time span is read as
        // non-null.
        return (from row in dataSample.Value.Rows
                let value = row.GetDouble(0)
                let timeSpan = row.GetDouble(1)
                where value != null
                let formattedDataSample = quantity.ConvertAndFormatToDisplayUnit(value!.Value, 10)
                where formattedDataSample is not null
                select new FormTableDataSampleResponse(timeSpan!.Value, formattedDataSample!.Value.Value)).ToList();
    }

    /// <summary>
    /// Items are handled one after another within a form, so the processed-id set is filled in
    /// group and item order.
    /// </summary>
    private async Task<List<FormItemResponse>> BuildResponseAsync(TimeContext timeContext, DateTime startTime,
        DateTime? endTime,
        DataEditForm dataEditForm,
        CancellationToken cancellationToken)
    {
        var formItemsResponse = new List<FormItemResponse>();
        foreach (var group in dataEditForm.Groups)
        {
            foreach (var dataEditFormItem in group.Items)
            {
                var formItemResponse = new FormItemResponse(dataEditFormItem, group.Name);
                
                formItemResponse.Parameters = await CreateParameterResponseAsync(dataEditFormItem, timeContext, startTime,
                    endTime, cancellationToken);

                // The condition is evaluated at the query time of the time context.
                formItemResponse.IsValueConditionFullfilled =
                    dataEditFormItem.IsConditionFullfilled(timeContext.QueryTime);

                // An item whose series were all emitted earlier has no parameters and is omitted.
                if (formItemResponse.Parameters.Count > 0)
                {
                    formItemsResponse.Add(formItemResponse);
                }
            }
        }

        return formItemsResponse;
    }

    private async Task<IReadOnlyList<FormColumnResponse>> GetColumnResponsesFromScalarTimeSeriesAsync(
        ScalarTimeSeries scalarTimeSeries, TimeContext timeContext,
        DateTime startTime, DateTime? endTime = null, CancellationToken cancellationToken = default)
    {
        // Each column id returned for the observed and forecast samples becomes one double-valued
        // column.
        var list = (await offlineFormTimeSeriesManager
            .GetObservedAndForecastDataSamplesWithColumnIdAsync<double>(scalarTimeSeries, timeContext,
                startTime,
                endTime, cancellationToken)).Select(dataSamplesWithColumnId =>
            new FormColumnResponse
            {
                Id = dataSamplesWithColumnId.ColumnId,
                Data = CreateFormDoubleDataSampleResponses(dataSamplesWithColumnId, scalarTimeSeries.Quantity),
                DataType = nameof(FormDoubleDataSampleResponse),
                DataSamplesType = FormDataSamplesType.Double
            }).ToList();

        return list;
    }

    private async Task<IReadOnlyList<FormColumnResponse>> GetColumnResponsesFromTableTimeSeriesAsync(
        ScalarTablePatternTimeSeries scalarTimeSeries, TimeContext timeContext,
        DateTime startTime, DateTime? endTime = null, CancellationToken cancellationToken = default)
    {
        var allDataSamplesWithColumnIdTable =
            await offlineFormTimeSeriesManager
                .GetObservedAndForecastDataSamplesWithColumnIdAsync<TableField>(scalarTimeSeries, timeContext, startTime,
                    endTime, cancellationToken);

        // For a table series, each sample at a point in time becomes one entry holding that time
        // and the converted rows of its table.
        var data = allDataSamplesWithColumnIdTable.Select(dataSamplesWithColumnId =>
            {
                var formTableTimeSeriesResponses = dataSamplesWithColumnId.DataSamples
                    .Select(dataSample =>
                    {
                        var formTableTimeSeriesResponse = new FormTableTimeSeriesResponse
                        {
                            Time = dataSample.Time,
                            TabValues = CreateFormTableDataSampleResponses(dataSample,
                                scalarTimeSeries.Quantity)
                        };
                        return formTableTimeSeriesResponse;
                    })
                    .ToList();

                return new FormColumnResponse
                {
                    Id = dataSamplesWithColumnId.ColumnId,
                    Data = formTableTimeSeriesResponses,
                    DataType = nameof(FormTableTimeSeriesResponse),
                    DataSamplesType = FormDataSamplesType.Table
                };
            }
        ).ToList();

        return data;
    }

    private Task<IReadOnlyList<FormColumnResponse>> GetColumnResponsesFromTimeSeriesAsync(ITimeSeries timeSeries,
        TimeContext timeContext,
        DateTime startTime, DateTime? endTime = null, CancellationToken cancellationToken = default)
    {
        // Only scalar and table-pattern series are supported; any other type throws, which faults
        // the whole read through Task.WhenAll.
        return timeSeries switch
        {
            ScalarTimeSeries ts => GetColumnResponsesFromScalarTimeSeriesAsync(ts, timeContext, startTime, endTime,
                cancellationToken),
            ScalarTablePatternTimeSeries tts => GetColumnResponsesFromTableTimeSeriesAsync(tts, timeContext, startTime,
                endTime, cancellationToken),
            _ => throw new InvalidOperationException("timeSeries is not a supported TimeSeries implementation.")
        };
    }

    private async Task<IReadOnlyList<FormParameterResponse>> CreateParameterResponseAsync(
        DataEditFormItem dataEditFormItem,
        TimeContext timeContext,
        DateTime startTime,
        DateTime? endTime = null,
        CancellationToken cancellationToken = default)
    {
        // Checked again here because the value is read for each impacted-series query below.
        if (!InfluxAsyncQueryOptions.SimulationId.HasValue)
        {
            throw new InvalidOperationException(
                "Cannot retrieve current simulation id from InfluxAsyncQueryOptions");
        }

        var resultList = new List<FormParameterResponse>();
        // Null series are dropped; a series already in the processed set is skipped.
        foreach (var timeSeriesBase in dataEditFormItem.GetTimeSeries().SelectNonNull())
        {
            if (processedTimeSeriesGuids.Contains(timeSeriesBase.Id))
            {
                continue;
            }

            // Stays null when no impacted series is checked, which is reported as true. Each
            // impacted series overwrites it, so the last one decides: with two, where the first
            // matches its value and the second does not, the result is false.
            bool? isCurrentParameter = default;

            var impactedSeriesList = new List<FormImpactedSeriesResponse>();

            foreach (var (impactedTimeSeries, valueToUse) in
                     dataEditFormItem.GetImpactedTimeSeriesAndValues(timeSeriesBase))
            {
                // The first pair without a value ends the loop; later pairs are ignored and the
                // entries added so far are kept.
                if (valueToUse is null)
                {
                    break;
                }

                impactedSeriesList.Add(DataEditTimeSeriesManagerHelper.CreateImpactedSeriesResponse(timeContext,
                    impactedTimeSeries, valueToUse.Value));

                // The impacted series is read at the instant of the query time in the current
                // simulation, then compared with its value to use.
                var dataSampleTimeseries = await offlineTimeSeriesManager.GetDataSampleAsync<double>(impactedTimeSeries,
                    new InstantTimeSeriesQuery(timeContext.QueryTime),
                    InfluxAsyncQueryOptions.SimulationId.Value, cancellationToken);

                isCurrentParameter =
                    DataEditTimeSeriesManagerHelper.IsTimeSeriesCurrentParameter(dataSampleTimeseries, valueToUse.Value);
            }

            var (min, max) = DataEditTimeSeriesManagerHelper.GetScaledMinAndMax(dataEditFormItem, timeSeriesBase);

            // Start and end are truncated to whole milliseconds before the columns are queried.
            var columns = await GetColumnResponsesFromTimeSeriesAsync(timeSeriesBase,
                timeContext, startTime.TruncateMillisecond(),
                endTime?.TruncateMillisecond(), cancellationToken
            );

            var formParameterResponse = new FormParameterResponse
            {
                Id = timeSeriesBase.Id,
                Name = dataEditFormItem.GetTypeName() ?? timeSeriesBase.Name,
                Min = min,
                Max = max,
                ImpactedSeries = impactedSeriesList,
                IsCurrentParameter = isCurrentParameter ?? true,
                SymbolQuantity = timeSeriesBase.Quantity?.DisplayConfiguration?.DisplayUnit?.Symbol ?? string.Empty,
                Columns = columns
            };

            resultList.Add(formParameterResponse);
            // The id is recorded only after its response has been built, so later items and forms
            // skip this series.
            processedTimeSeriesGuids.Add(timeSeriesBase.Id);
        }

        return resultList;
    }
}
