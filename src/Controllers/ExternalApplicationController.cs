/*
 * Archives hydraulic events sent by an external application, one simulation archive per event. For
 * each request it derives an archive name from the event id, rejects names already taken, builds
 * an archive-creation query and hands it to the simulation service, recording the outcome. The
 * result holds one response entry per request, in input order. The endpoint answers 200 even when
 * some or all archives fail, so callers must inspect each entry.
 */
using Microsoft.AspNetCore.Mvc;
using FendaVia.Influx.OfflineSimulation.Controllers.HydraulicEvents;
using System.Diagnostics.CodeAnalysis;

namespace FendaVia.Influx.OfflineSimulation.Controllers;

[ApiController]
[Route("api/offline/external")]
[ApiExplorerSettings(GroupName = "OfflineSimulation")]
public class ExternalApplicationController : ControllerBase
{
    private readonly IOfflineSimulationService offlineSimulationService;
    private readonly ILogger<SimulationController> logger;

    [ExcludeFromCodeCoverage]
    public ExternalApplicationController(
        IOfflineSimulationService offlineSimulationService,
        ILogger<SimulationController> logger)
    {
        this.offlineSimulationService = offlineSimulationService;
        this.logger = logger;
    }

    [HttpPost]
    [Route("archiveHydraulicEvents")]
    [ProducesResponseType(200)]
    [ExcludeFromCodeCoverage]
    public ActionResult<List<ArchiveHydraulicEventResponse>> ArchiveHydraulicEvents(
        [FromBody] List<HydraulicEventRequest> hydraulicEventRequests)
    {
        List<ArchiveHydraulicEventResponse> response = [];

        foreach (var hydraulicEventRequest in hydraulicEventRequests)
        {
            var success = true;
            string? errorMessage = null;

            // The name depends only on the event id, so the same event always maps to the same
            // name, and the duplicate check below compares that name against existing ones.
            string archiveName = $"HydraulicEventArchive_{hydraulicEventRequest.Id}";

            logger.LogInformation("Hydraulic Event {hydraulicEventRequestId} : Start archiving", hydraulicEventRequest.Id);

            // A taken name yields a failure entry and skips creation. The continue bypasses the
            // finally below, so the entry is added here exactly once.
            if (offlineSimulationService.IsDuplicateSimulationName(archiveName))
            {
                errorMessage = $"Hydraulic Event : Error when creating hydraulic event archive for id '{hydraulicEventRequest.Id}'. Name '{archiveName}' already exist.";

                logger.LogError(errorMessage);

                response.Add(new ArchiveHydraulicEventResponse(hydraulicEventRequest.Id, false, errorMessage));

                continue;
            }

            var archiveCreationQuery = new HydraulicEventArchiveCreationQuery
            {
                Name = archiveName,
                Start = hydraulicEventRequest.StartDate,
                End = hydraulicEventRequest.EndDate,
                HydraulicEvent = hydraulicEventRequest.ToHydraulicEvent(),
                CopyForecastDataSamples = true,
                UseAsReferenceRainfall = false
            };

            // Any exception from creation is caught so that the remaining requests still run. The
            // caller gets a generic message while the exception itself goes to the log. The
            // finally adds exactly one entry whether or not creation threw.
            try
            {
                offlineSimulationService.CreateArchive(archiveCreationQuery);
            }
            catch (Exception e)
            {
                success = false;
                errorMessage = $"Hydraulic Event : Unexpected error while archiving hydraulic event. Please check Simulation App logs for more information.";
                logger.LogError(e, errorMessage);
            }
            finally
            {
                response.Add(new ArchiveHydraulicEventResponse(hydraulicEventRequest.Id, success, errorMessage));
            }
        }

        return Ok(response);
    }
}

public class GetEventTypesResponse
{
    public GetEventTypesResponse(IEnumerable<string> eventTypes)
    {
        EventTypes = eventTypes;
    }

    public IEnumerable<string> EventTypes { get; }
}

public class ArchiveHydraulicEventResponse
{
    public ArchiveHydraulicEventResponse(Guid id, bool success, string? errorMessage)
    {
        Id = id;
        Success = success;
        ErrorMessage = errorMessage;
    }

    public Guid Id { get; set; }

    public bool Success { get; set; }

    public string? ErrorMessage { get; set; }
}
