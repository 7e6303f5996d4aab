/*
 * Database entity for one hydraulic event row. ReferenceValues is the navigation to its value rows
 * and is filled when a query includes it.
 */
using System;
using System.Collections.ObjectModel;

namespace FendaVia.Influx.OfflineSimulation
{
    public class InfluxOfflineSimulationHydraulicEventDatabase
    {
        public Guid Id { get; set; }

        public DateTime StartDate { get; set; }

        public DateTime EndDate { get; set; }

        public Guid AreaId { get; set; }

        public virtual Collection<InfluxOfflineSimulationHydraulicEventValueDatabase> ReferenceValues { get; set; }
    }
}
