/*
 * Database entity for one reference value row, keyed by a numeric Id and linked to its parent
 * event through HydraulicEventId and the HydraulicEvent navigation.
 */
using System;

namespace FendaVia.Influx.OfflineSimulation
{
    public class InfluxOfflineSimulationHydraulicEventValueDatabase
    {
        public long Id { get; set; }

        public Guid DefinitionId { get; set; }

        public Guid HydraulicEventId { get; set; }

        public string ValueIdentifier { get; set; }

        public double ReferenceValue { get; set; }

        public string ReferenceDisplayValue { get; set; }

        public virtual InfluxOfflineSimulationHydraulicEventDatabase HydraulicEvent { get; set; }
    }
}
