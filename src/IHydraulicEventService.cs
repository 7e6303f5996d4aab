/*
 * Adds and deletes hydraulic events by Guid, and reports that an event was archived under a given
 * simulation id.
 */
using System;

namespace FendaVia.Influx.OfflineSimulation
{
    public interface IHydraulicEventService
    {
        void AddHydraulicEvent(HydraulicEvent hydraulicEvent);
        void DeleteHydraulicEvent(Guid hydraulicEventId);
        void NotifyHydraulicEventArchived(Guid hydraulicEventId, int simulationId);
    }
}
