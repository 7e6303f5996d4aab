using System;
using FendaVia.Em2s;
using FendaVia.Em2s.TimeSeries;
using FendaVia.Influx.OfflineSimulation;

namespace FendaVia.Influx.OfflineSimulation
{
    /// <summary>
    /// Represent the serie with simulation data.
    /// </summary>
    public class SimulationTimeSeries
    {
        /// <summary>
        /// Instantiates a new <see cref="SimulationTimeSeries"/>.
        /// </summary>
        /// <param name="serie">The serie.</param>
        public SimulationTimeSeries(TimeSeriesBase serie)
        {
            this.Serie = serie;
            // Id is copied once. Replacing Serie later does not update Id, so the two can differ.
            this.Id = serie.Id;
        }

        /// <summary>
        /// Instantiates a new <see cref="SimulationTimeSeries"/>.
        /// </summary>
        /// <param name="serie">The serie.</param>
        /// <param name="owner">The owner of the serie.</param>
        public SimulationTimeSeries(TimeSeriesBase serie, EntityBase owner)
            : this(serie)
        {
            // OwnerId stays null without an owner. The parameterless constructor also leaves Serie
            // null and Id as Guid.Empty.
            this.OwnerId = owner.Id;
        }

        /// <summary>
        /// No argument constructor.
        /// </summary>
        public SimulationTimeSeries()
        {
        }

        /// <summary>
        /// Gets or sets the Id of the serie.
        /// </summary>
        public Guid Id { get; set; }

        /// <summary>
        /// Gets or sets the OwnerId of the serie.
        /// </summary>
        public Guid? OwnerId { get; set; }

        /// <summary>
        /// Gets or sets the <see cref="TimeSeriesBase"/>.
        /// </summary>
        public TimeSeriesBase? Serie { get; set; }
    }
}
