/*
 * Rainfall choices with the period each applies to, collected in a list type that can be built
 * from any sequence.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace FendaVia.Influx.OfflineSimulation
{
    public class Rainfall
    {
        public string Id { get; set; }

        public string Name { get; set; }

        public RainfallType Type { get; set; }
    }

    public class SimulationRainfall
    {
        public Rainfall Rainfall { get; set; }

        public DateTime Start { get; set; }

        public DateTime End { get; set; }
    }

    public class SimulationRainfallCollection : List<SimulationRainfall>
    {
        public SimulationRainfallCollection()
        {
        }

        /// <summary>
        /// A null sequence gives an empty collection instead of the ArgumentNullException that
        /// List&lt;T&gt; would throw.
        /// </summary>
        public SimulationRainfallCollection(IEnumerable<SimulationRainfall> rainfalls)
            : base(rainfalls ?? Enumerable.Empty<SimulationRainfall>())
        {
        }
    }
}
