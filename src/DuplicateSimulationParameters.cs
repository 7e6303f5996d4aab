using System;
using FendaVia.Influx.OfflineSimulation;

namespace FendaVia.Influx.OfflineSimulation
{
    /// <summary>
    /// Parameters needed for duplicate simulation.
    /// </summary>
    public class DuplicateSimulationParameters
    {
        /// <summary>
        /// Identifier of the simulation
        /// </summary>
        public int Id { get; set; }

        /// <summary>
        /// Displayed Name
        /// </summary>
        public string? Name { get; set; }

        /// <summary>
        /// Displayed Description
        /// </summary>
        public string? Description { get; set; }

        /// <summary>
        /// Date start of simulation
        /// </summary>
        public DateTime StartTime { get; set; }

        /// <summary>
        /// Date for the End of simulation
        /// </summary>
        public DateTime EndTime { get; set; }

        /// <summary>
        /// It will be the Id of the selected simulation used by the user for his simulation.
        /// </summary>
        public Guid? TemplateId { get; set; }

        /// <summary>
        /// Fill the times series associated with rain in predefined hydraulic events of type reference.
        /// </summary>
        public bool ReferenceRainfall { get; set; }

        /// <summary>
        /// Type of simulation that the user wants to create.
        /// </summary>
        public SimulationType SimulationType { get; set; }

        /// <summary>
        /// Hydraulic event to use as rainfall data source
        /// </summary>
        public Guid? HydraulicEventId { get; set; }
    }
}
