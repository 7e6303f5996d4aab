using System.Collections.Generic;
using FendaVia.Em2s.Configuration;

namespace FendaVia.Influx.OfflineSimulation
{
    /// <summary>
    /// Represent informations that is needed to create a simulation.
    /// </summary>
    public class InfluxSimulationCreationInformations
    {
        /// <summary>
        /// Gets or sets the current active version.
        /// </summary>
        public ConfigurationVersion? Version { get; set; }

        /// <summary>
        /// Gets or sets Simulation templates of the active version.
        /// </summary>
        public List<EntityInfo> Templates { get; set; }
    }
}
