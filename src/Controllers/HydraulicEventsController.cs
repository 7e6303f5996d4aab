/*
 * Serves read-only queries over offline hydraulic events, passing every lookup to the hydraulic
 * event service. The list endpoint validates its filter itself. The single-event endpoint reuses
 * the same filtered query with only an id set.
 */
using Microsoft.AspNetCore.Mvc;
using FendaVia.Influx.Client;
using FendaVia.Influx.OfflineSimulation.Controllers.HydraulicEvents;

namespace FendaVia.Influx.OfflineSimulation.Controllers;

[Route("api/hydraulic-events")]
[ApiExplorerSettings(GroupName = "OfflineSimulation")]
public class HydraulicEventsController : ControllerBase
{
    private readonly IOfflineHydraulicEventService offlineHydraulicEventService;

    public HydraulicEventsController(IOfflineHydraulicEventService offlineHydraulicEventService)
    {
        this.offlineHydraulicEventService = offlineHydraulicEventService;
    }

    [HttpPost("datatable")]
    [ProducesResponseType(200)]
    [ProducesResponseType(400)]
    [ProducesResponseType(500)]
    public ActionResult<DataTable> GetDataTable()
    {
        return Ok(offlineHydraulicEventService.GetDataTable());
    }

    [HttpPost("hydraulic-events")]
    [ProducesResponseType(200)]
    [ProducesResponseType(400)]
    [ProducesResponseType(500)]
    public ActionResult<IEnumerable<ClientOfflineHydraulicEvent>> GetHydraulicEvents([FromBody] HydraulicEventArchivesRequest request)
    {
        WebServiceValidationHelper.IsNotNull(request, nameof(request));

        // Dates are compared only when both are given, and equal dates pass because the check is
        // strict. For example, a start of 10:00 with an end of 09:00 throws, while a start and end
        // both at 10:00 does not.
        if (request.StartDate is not null && request.EndDate is not null && request.StartDate > request.EndDate)
        {
            throw new ArgumentException($"The start date must be before the end date");
        }

        return Ok(offlineHydraulicEventService.GetHydraulicEvents(request));
    }

    [HttpGet("hydraulic-event/{id}")]
    [ProducesResponseType(200)]
    [ProducesResponseType(400)]
    [ProducesResponseType(404)]
    [ProducesResponseType(500)]
    public ActionResult<ClientOfflineHydraulicEvent> GetHydraulicEvent(int id)
    {
        // The id is the only filter set. The first match is returned, and a null or empty result
        // gives 404.
        var hydraulicEvents = offlineHydraulicEventService.GetHydraulicEvents(new HydraulicEventArchivesRequest { Id = id });

        if (hydraulicEvents is null || !hydraulicEvents.Any())
        {
            return NotFound();
        }

        return Ok(hydraulicEvents.First());
    }
}
