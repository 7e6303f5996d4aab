/*
 * Forms, each an id and a name, together with one time window whose end may be null.
 */
using System;

namespace FendaVia.Influx.OfflineSimulation
{
    public class SimulationFormDetails
    {
        public SimulationForm[] Forms { get; set; }

        public SimulationFormTimeContext TimeContext { get; set; }
    }

    public class SimulationForm
    {
        public Guid Id { get; set; }

        public string Name { get; set; }
    }

    public class SimulationFormTimeContext
    {
        public DateTime StartTime { get; set; }

        public DateTime? EndTime { get; set; }
    }
}
