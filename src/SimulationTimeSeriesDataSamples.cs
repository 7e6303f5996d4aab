using System;
using System.Collections.Generic;
using System.Linq;
using FendaVia.Em2s;
using FendaVia.Em2s.TimeSeries;
using FendaVia.Influx.OfflineSimulation;

#pragma warning disable 1570

namespace FendaVia.Influx.OfflineSimulation
{
    /// <summary>
    /// Base class representing <see cref="ITimeSeriesBase"/> with its <see cref="DataSampleItem{T}"/>s.
    /// </summary>
    public class SimulationTimeSeriesDataSamples<T>
    {
        /// <summary>
        /// Instantiates a new <see cref="SimulationTimeSeriesDataSamples{T}"/>.
        /// </summary>
        public SimulationTimeSeriesDataSamples()
        {
            // Only DataSamples is set here, to an empty list. TimeSeries stays null and Id stays
            // Guid.Empty.
            this.DataSamples = new List<DataSampleItem<T>>();
        }
        
        /// <summary>
        /// Instantiates a new <see cref="SimulationTimeSeriesDataSamples{T}"/>.
        /// </summary>
        public SimulationTimeSeriesDataSamples(ITimeSeriesBase timeSeries, IEnumerable<DataSampleItem<T>> dataSamples)
        {
            ValidationHelper.IsNotNull(timeSeries);
            ValidationHelper.IsNotNull(dataSamples);

            // Id is copied from timeSeries at construction and is not kept in step with it
            // afterwards, since both can be changed separately.
            this.Id = timeSeries.Id;
            this.TimeSeries = timeSeries;
            // ToList copies the sequence into a new list. A lazy query is evaluated once here, and
            // later changes to the caller's collection are not seen.
            this.DataSamples = dataSamples.ToList();

            // QuantityId stays null when the series has no quantity.
            if (timeSeries.Quantity != null)
            {
                this.QuantityId = timeSeries.Quantity.Id;
            }
        }

        /// <summary>
        /// Gets or sets the <see cref="ITimeSeriesBase"/> of the <see cref="DataSample{T}"/>s.
        /// </summary>
        public ITimeSeriesBase TimeSeries { get; private set; }

        /// <summary>
        /// Gets or sets the Id of the serie..
        /// </summary>
        public Guid Id { get; set; }

        /// <summary>
        /// Gets or sets the Id of the quantity.
        /// </summary>
        public Guid? QuantityId { get; set; }

        /// <summary>
        /// Gets or sets the <see cref="DataSampleItem{T}"/>.
        /// </summary>
        public List<DataSampleItem<T>> DataSamples { get; set; }
    }

    /// <summary>
    /// Representing <see cref="ITimeSeriesBase"/> with its <see cref="DataSampleItem{T}"/>s of type <see langword="double"/>.
    /// </summary>
    public class SimulationTimeSeriesDataSamplesDouble : SimulationTimeSeriesDataSamples<double>
    {
        /// <summary>
        /// Instantiates a new <see cref="SimulationTimeSeriesDataSamplesDouble"/>.
        /// </summary>
        public SimulationTimeSeriesDataSamplesDouble(ITimeSeriesBase timeSeries, IEnumerable<DataSampleItem<double>> dataSamples)
            : base(timeSeries, dataSamples)
        {
        }
    }
}
