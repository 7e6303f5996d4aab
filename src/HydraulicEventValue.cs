/*
 * Plain model of one reference value: a definition id, an identifier, a numeric value and its
 * display text.
 */
using System;

namespace FendaVia.Influx.OfflineSimulation
{
    public class HydraulicEventValue
    {
        public Guid DefinitionId { get; set; }

        public string ValueIdentifier { get; set; }

        public double ReferenceValue { get; set; }

        public string ReferenceDisplayValue { get; set; }
    }
}
