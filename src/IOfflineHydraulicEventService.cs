/*
 * Supplies a data table and the hydraulic events for an archive request. Events are returned in
 * the client-facing shape, which combines simulation info, an area and formatted values.
 */
using FendaVia.Influx.Client;
using FendaVia.Influx.OfflineSimulation.Controllers;
using FendaVia.Influx.OfflineSimulation.Controllers.HydraulicEvents;
using System.Collections.Generic;

namespace FendaVia.Influx.OfflineSimulation
{
    public interface IOfflineHydraulicEventService
    {
        DataTable GetDataTable();
        IEnumerable<ClientOfflineHydraulicEvent> GetHydraulicEvents(HydraulicEventArchivesRequest request);
    }
}
