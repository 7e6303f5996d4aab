/*
 * Adds a hydraulic event, deletes one by Guid, and fetches the events matching a set of Guids as a
 * list.
 */
using System;
using System.Collections.Generic;

namespace FendaVia.Influx.OfflineSimulation
{
    public interface IHydraulicEventRepository
    {
        void AddHydraulicEvent(HydraulicEvent hydraulicEvent);
        void DeleteHydraulicEvent(Guid hydraulicEventId);
        List<HydraulicEvent> GetHydraulicEvents(IEnumerable<Guid> hydraulicEventIds);
    }
}
