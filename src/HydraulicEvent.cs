/*
 * Plain in-memory hydraulic event: an identified time span tied to an area, carrying its list of
 * reference values.
 */
using System;
using System.Collections.Generic;

namespace FendaVia.Influx.OfflineSimulation
{
    public class HydraulicEvent
    {
        public Guid Id { get; set; }

        public DateTime StartDate { get; set; }

        public DateTime EndDate { get; set; }

        public Guid AreaId { get; set; }

        public IList<HydraulicEventValue> ReferenceValues { get; set; }
    }
} 
