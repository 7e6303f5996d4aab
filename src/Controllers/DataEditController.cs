/*
 * Exposes HTTP endpoints for offline data-edit forms and their time series. Form reads go through
 * the edit-form service, and each result is wrapped together with the model metadata for the
 * client. Double sample reads and saves go straight to the simulation time-series repository,
 * while the form time-series endpoints hand off to the time-series manager. The four collaborators
 * arrive through the constructor and are only read afterwards, so the controller keeps no state
 * between requests.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using FendaVia.Influx.Client;
using FendaVia.Em2s.Metadata;
using FendaVia.Em2s.Core.Sql.Json;

namespace FendaVia.Influx.OfflineSimulation.Controllers;

[Route("api/offline/data")]
[AllowAnonymous]
[ApiExplorerSettings(GroupName = "OfflineSimulation")]
public class DataEditController : ControllerBase
{
    private readonly IDataEditService dataEditService;
    private readonly IOfflineDataEditTimeSeriesManager offlineDataEditTimeSeriesManager;
    private readonly IOfflineSimulationTimeSeriesRepository<double> doubleSimulationTimeSeriesRepository;
    private readonly IModelMetadata modelMetadata;

    public DataEditController(IDataEditService dataEditService,
                              IOfflineSimulationTimeSeriesRepository<double> doubleSimulationTimeSeriesRepository,
                              IModelMetadata modelMetadata,
                              IOfflineDataEditTimeSeriesManager offlineDataEditTimeSeriesManager)
    {
        this.dataEditService = dataEditService;
        this.doubleSimulationTimeSeriesRepository = doubleSimulationTimeSeriesRepository;
        this.modelMetadata = modelMetadata;
        this.offlineDataEditTimeSeriesManager = offlineDataEditTimeSeriesManager;
    }

    [HttpGet]
    [Route("dataforms/{simulationId}")]
    public OfflineEditFormInfo[] GetDataEditions(int simulationId)
    {
        // Each form is wrapped with the shared model metadata, and ToArray runs the projection
        // before returning, so serialization receives a finished array.
        return dataEditService.GetEditForms(simulationId)
            .Select(x => new OfflineEditFormInfo(x, modelMetadata))
            .ToArray();
    }

    [HttpGet]
    [Route("dataforms/{simulationId}/{formId}")]
    public OfflineEditFormInfo GetDataEdition(int simulationId, Guid formId)
    {
        return new OfflineEditFormInfo(dataEditService.GetEditForm(simulationId, formId), modelMetadata);
    }

    [HttpPost]
    [Route("datasamples/scalar/double")]
    public ClientDoubleDataSampleResult[] GetTimeSeriesDataSamplesForDouble([FromQuery] int simulationId,
                                                                            [FromBody] List<SimulationTimeSeries> timeSeries)
    {
        // Each repository result becomes one client result. Its series is passed on as
        // TimeSeriesBase to build the client information, and every sample is converted together
        // with that series' Quantity.
        return doubleSimulationTimeSeriesRepository.GetDataSamples(simulationId, timeSeries)
            .Select(r => new ClientDoubleDataSampleResult(new ClientTimeSeriesInformation((r.TimeSeries as Em2s.TimeSeries.TimeSeriesBase)!),
                                                          r.DataSamples.Select(d => new ClientDoubleDataSample(d, r.TimeSeries.Quantity))))
            .ToArray();
    }

    [HttpPost]
    [Route("datasamples/scalar/double/save")]
    public void SaveDataSamplesForDouble([FromBody] DataSamplesSimulationQuery query)
    {
        // Only the simulation id and the series list from the body reach the repository. Series
        // starts as an empty list, so a body that omits it passes an empty list rather than null.
        doubleSimulationTimeSeriesRepository.SaveDataSamples(query.SimulationId, query.Series);
    }

    [HttpPost("data-edit-forms/time-series")]
    [ProducesResponseType(200)]
    [ProducesResponseType(400)]
    [ProducesResponseType(500)]
    public async Task<ActionResult<IReadOnlyList<FormDetailsResponse>>> GetOfflineTimeSeriesFromFormsAsync([FromBody] FormItemsRequest formItemsRequest)
    {
        // The controller has no ApiController attribute, so invalid bodies are not rejected
        // automatically. This check returns 400 with the model-state errors before the manager is
        // called.
        if (!ModelState.IsValid)
        {
            return BadRequest(ModelState);
        }

        // The form ids and the three time-context values come from the request, and
        // FormTimeContext is dereferenced directly, so it must be present in the body.
        var timeSeriesResult = await offlineDataEditTimeSeriesManager.GetTimeSeriesFromFormsAsync(formIds: formItemsRequest.FormsId,
                                                                                                  timeContext: formItemsRequest.FormTimeContext.TimeContext,
                                                                                                  startTime: formItemsRequest.FormTimeContext.StartTime,
                                                                                                  endTime: formItemsRequest.FormTimeContext.EndTime)
                                                                       .ConfigureAwait(false);

        return Ok(timeSeriesResult);
    }

    [HttpPut("data-edit-forms/time-series")]
    [ProducesResponseType(204)]
    [ProducesResponseType(500)]
    public async Task<ActionResult> UpdateOfflineTimeSeriesAsync([FromBody] UpdateFormTimeSeriesRequest formTimeSeriesRequest)
    {
        // This is the same manual validation as the read endpoint. When the save completes, the
        // endpoint returns 204 with no body.
        if (!ModelState.IsValid)
        {
            return BadRequest(ModelState);
        }

        await offlineDataEditTimeSeriesManager.SaveTimeSeriesAsync(formTimeSeriesRequest.FormTimeContext, formTimeSeriesRequest.TimeSeries)
                                              .ConfigureAwait(false);
        return NoContent();
    }
}
