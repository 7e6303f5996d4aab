using System;

namespace FendaVia.Influx.OfflineSimulation
{
    /// <summary>
    /// Represent a serie.
    /// </summary>
    public class InfluxTimeSeriesBase
    {
        /// <summary>
        /// Gets or sets the id of the serie.
        /// </summary>
        public Guid Id { get; set; }

        /// <summary>
        /// Gets or sets the Id of the owner entity.
        /// </summary>
        public Guid? OwnerId { get; set; }
    }
}
